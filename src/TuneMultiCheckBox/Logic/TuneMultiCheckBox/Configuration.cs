/*
 * Builds the checkbox configuration once, at construction. It queries the webresource records as
 * the system user for the one with the fixed name and takes its base64 content. It then decodes
 * that content as UTF-8 XML and maps each entity element under the root, with its checkboxSet
 * children, into plain Entity and CheckboxSet objects. A missing record, or content that is not
 * base64 or not well-formed XML, ends in an InvalidPluginExecutionException that names the web
 * resource.
 */
namespace TuneMultiCheckBox.Logic.TuneMultiCheckBox
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using global::TuneMultiCheckBox.BusinessLogic;

    /// <summary>
    /// The configuration read from the XML web resource (WebResources/config.xml is the shipped
    /// form): which entities have checkbox sets, each saved in a fake field and linked through a
    /// relationship.
    /// </summary>
    public class Configuration
    {
        public const string WebResourceName = "tunecrm_TuneCrmTools/xml/TuneMultiCheckBox/config.xml";

        public Configuration(PluginBase<Microsoft.Xrm.Sdk.Entity>.LocalPluginContext localContext)
        {
            string content;
            // The context is disposed before parsing begins; by then the content is already a
            // plain string.
            using (var ctx = localContext.OrganizationContextAsSystemUser)
            {
                content = ctx.WebResourceSet
                    .Where(r => r.Name == WebResourceName)
                    .Select(r => r.Content)
                    .FirstOrDefault();
            }

            // Null covers both cases: no record has this name, or the record has no content field.
            if (content == null)
            {
                throw BuildConfigException(string.Format("tuneMultiCheckBox configuration file / webresource ({0}) is not found.", WebResourceName), null);
            }

            XDocument doc;
            try
            {
                // Only base64 and XML errors are wrapped; any other exception passes through
                // unchanged.
                doc = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(content)));
            }
            catch (Exception ex) when (ex is FormatException || ex is XmlException)
            {
                throw BuildConfigException(string.Format("tuneMultiCheckBox configuration file / webresource ({0}) can't be read.", WebResourceName), ex);
            }

            // Missing attributes give null through the string casts instead of throwing, and an
            // entity with no checkboxSet gets an empty list. Names are matched without a
            // namespace, so the children of a root in a default namespace would not be found.
            this.Entities = doc.Root.Elements("entity").Select(e => new Entity
            {
                LogicalName = (string)e.Attribute("logicalName"),
                CheckboxSets = e.Elements("checkboxSet").Select(c => new CheckboxSet
                {
                    FakeSavingField = (string)c.Attribute("fakeSavingField"),
                    RelationshipName = (string)c.Attribute("relationshipName")
                }).ToList()
            }).ToList();
        }

        public List<Entity> Entities { get; private set; }

        public static InvalidPluginExecutionException BuildConfigException(string message, Exception innerException)
        {
            return new InvalidPluginExecutionException(message, innerException);
        }

        public class Entity
        {
            public string LogicalName { get; set; }

            public List<CheckboxSet> CheckboxSets { get; set; }
        }

        public class CheckboxSet
        {
            public string FakeSavingField { get; set; }

            public string RelationshipName { get; set; }
        }
    }
}
