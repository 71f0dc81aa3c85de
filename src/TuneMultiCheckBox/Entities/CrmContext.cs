// Marks this assembly as holding early-bound types, so OrganizationServiceContext queries them.
[assembly: Microsoft.Xrm.Sdk.Client.ProxyTypesAssembly]

namespace TuneMultiCheckBox.Entities
{
    using System;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;

    /// <summary>
    /// The early-bound entities the plug-in reads, with only the fields it queries.
    /// </summary>
    public class CrmContext : OrganizationServiceContext
    {
        /// <summary>
        /// The service passed in decides whose rights the queries run with; PluginBase passes
        /// either the user's service or the system user's service.
        /// </summary>
        public CrmContext(IOrganizationService service)
            : base(service)
        {
        }

        public IQueryable<WebResource> WebResourceSet
        {
            // Each read builds a new, deferred LINQ query that runs only when it is enumerated,
            // e.g. by FirstOrDefault in Configuration.
            get { return this.CreateQuery<WebResource>(); }
        }

        public IQueryable<Organization> OrganizationSet
        {
            get { return this.CreateQuery<Organization>(); }
        }
    }

    /// <summary>
    /// Together with the assembly attribute, the logical name lets the context turn query results
    /// into this type.
    /// </summary>
    [EntityLogicalName(EntityLogicalName)]
    public class WebResource : Entity
    {
        public const string EntityLogicalName = "webresource";

        public WebResource()
            : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("webresourceid")]
        public Guid? WebResourceId
        {
            // These getters only read the attribute bag, so a field the record lacks gives null.
            get { return this.GetAttributeValue<Guid?>("webresourceid"); }
        }

        [AttributeLogicalName("name")]
        public string Name
        {
            get { return this.GetAttributeValue<string>("name"); }
        }

        /// <summary>
        /// The file's bytes in base64, as the platform stores them.
        /// </summary>
        [AttributeLogicalName("content")]
        public string Content
        {
            get { return this.GetAttributeValue<string>("content"); }
        }
    }

    [EntityLogicalName(EntityLogicalName)]
    public class Organization : Entity
    {
        public const string EntityLogicalName = "organization";

        public Organization()
            : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("systemuserid")]
        public Guid? SystemUserId
        {
            // Null when the organization record has no systemuserid field.
            get { return this.GetAttributeValue<Guid?>("systemuserid"); }
        }
    }
}
