/*
 * Keeps a record's many-to-many links in step with a checkbox list that is posted as text in a
 * stand-alone field, within a plugin built on the Xrm SDK. The constructor stops early for nested
 * executions, for excluded intersect entities and for entities with no configuration entry,
 * leaving ConfigurationEntity null so that both public methods do nothing. Otherwise
 * PrepareRelationsUpdate must run first: it moves each configured field's text into a shared
 * variable and clears the field. UpdateRelations later reads that variable, parses the checked and
 * unchecked id lists, and associates or disassociates records through the named relationship.
 * Config and the excluded-entity set are static, so every instance in the process shares them.
 */
using System;
using TuneMultiCheckBox.BusinessLogic;
using TuneMultiCheckBox.Entities;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Linq;
using System.Linq;

namespace TuneMultiCheckBox.Logic.TuneMultiCheckBox
{
	public class Manager : ManagerBase<Entity>
    {
        /// <summary>
        /// Joined with a field name this forms the shared-variable key, e.g. "checkboxset_" +
        /// "new_colors"; SaveFakeFieldValue writes under it and ProcessSetting reads it, so both
        /// build it the same way.
        /// </summary>
        private const string SharedVariableKeyPrefix = "checkboxset_";

        private readonly Entity inputTargetEntity;
        private readonly string logicalName;
	    /// <summary>
	    /// Shared by all instances; LoadConfig fills it on first use, and UpdateConfig or
	    /// UpdateConfigAsNeeded replace it.
	    /// </summary>
	    private static Configuration config;
        /// <summary>
        /// Filled once by LoadMetadataCache, then reused by every later instance in the same
        /// process.
        /// </summary>
        private static HashSet <string> ExcludedEntityCache;

        public static Configuration Config
        {
            get { return config; }
            set { Manager.config = value; }
        }

        public static HashSet<string> ExcludedEntityList
        {
            get { return ExcludedEntityCache; }
            set { ExcludedEntityCache = value; }
        }

        /// <summary>
        /// Stays null when the constructor returns early or no configured entity matches the
        /// target's logical name; ProcessRequired depends on it.
        /// </summary>
        public Configuration.Entity ConfigurationEntity { get; private set; }

        /// <summary>
        /// Separates the checked-id list from the unchecked-id list in the saved text.
        /// </summary>
        private readonly char[] pairSeparator = new char[] { '|' };

        /// <summary>
        /// At depth above 1 nothing is set, not even the target fields, so nested executions do no
        /// processing; the metadata cache has to load before the Contains check, because
        /// ExcludedEntityList is null until then.
        /// </summary>
        public Manager(PluginBase<Entity>.LocalPluginContext localContext)
            : base(localContext)
        {
            var depth = localContext.PluginExecutionContext.Depth;
            if (depth > 1) return;

            LoadMetadataCache(localContext);
            this.inputTargetEntity = LocalContext.InputTargetEntity;
            this.logicalName = this.inputTargetEntity.LogicalName;

            if (ExcludedEntityList.Contains(logicalName)) return;
            LoadConfig(localContext);

            this.ConfigurationEntity = Config.Entities.FirstOrDefault(r => r.LogicalName == logicalName);
            if (this.ConfigurationEntity == null) return;

            ValidateContext();
        }

        private bool ProcessRequired
        {
            get
            {
                return this.ConfigurationEntity != null;
            }
        }

        /// <summary>
        /// Reloads the configuration only when the step's parameter XML names the configuration web
        /// resource, and throws if that web resource does not exist.
        /// </summary>
        public static void UpdateConfigAsNeeded(PluginBase<Entity>.LocalPluginContext localContext)
        {
            var parameterXml = localContext.ParameterXml;
            if (parameterXml == null) return;

            var doc = XDocument.Parse(parameterXml, LoadOptions.None);
            if (doc.Root == null) return;

            Guid configWebresourceId;
            using (var ctx = localContext.OrganizationContextAsSystemUser)
            {
                var configWebResource = ctx.WebResourceSet
                    .Where(r => r.Name == Configuration.WebResourceName)
                    .Select(r => new { WebResourceId = r.WebResourceId })
                    .FirstOrDefault();
                if (configWebResource == null)
                {
                    var message = string.Format("tuneMultiCheckBox configuration file / webresource ({0}) is not found.",
                        Configuration.WebResourceName);
                    throw Configuration.BuildConfigException(message, null);
                }

                configWebresourceId = configWebResource.WebResourceId.Value;
            }

            // Matches any element named "webresource" whose trimmed text equals the id in "B"
            // format, i.e. wrapped in braces such as {…-…}, ignoring case.
            var shouldInvalidateConfigCache = doc.Root.Descendants().Any(r => r.Name.LocalName == "webresource" &&
                                                                              r.Value.Trim().Equals(configWebresourceId.ToString("B").Trim(), StringComparison.InvariantCultureIgnoreCase));

            if (!shouldInvalidateConfigCache) return;
            // The new Configuration replaces the cached one in one step, so a constructor running
            // at the same time never finds the static field null.
            Manager.Config = new Configuration(localContext);
        }


        /// <summary>
        /// Rebuilds the configuration every time, without checking the parameter XML.
        /// </summary>
        public static void UpdateConfig(PluginBase<Entity>.LocalPluginContext localContext)
        {
            Manager.Config = new Configuration(localContext);
        }

	    /// <summary>
	    /// Builds the configuration only when none is cached yet; after that only the two Update
	    /// methods change it.
	    /// </summary>
	    private static void LoadConfig(PluginBase<Entity>.LocalPluginContext localContext)
		{
			if (Config == null)
            {
				Config = new Configuration(localContext);
            }
		}

        /// <summary>
        /// Fetches every entity that is both an intersect entity and not customizable; those
        /// logical names form the exclusion set, which is built once and skipped afterwards.
        /// </summary>
        private static void LoadMetadataCache(PluginBase<Entity>.LocalPluginContext localContext)
		{
            if (ExcludedEntityList != null) return;

		    var criteria = new MetadataFilterExpression(LogicalOperator.And);
            criteria.Conditions.Add(new MetadataConditionExpression("IsIntersect", MetadataConditionOperator.Equals, true));
            criteria.Conditions.Add(new MetadataConditionExpression("IsCustomizable", MetadataConditionOperator.Equals, false));

            var entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = criteria
            };

            using (var orgContext = localContext.OrganizationContext)
                    {
                // A null ClientVersionStamp asks for the full matching metadata, not for the
                // changes since an earlier stamp.
                var request = new RetrieveMetadataChangesRequest()
                        {
						ClientVersionStamp = null,
						Query = entityQueryExpression
					};

                var response = (RetrieveMetadataChangesResponse)orgContext.Execute(request);

                ExcludedEntityList =
                    new HashSet<string>(response.EntityMetadata.Select(r => r.LogicalName));
            }
        }

        /// <summary>
        /// Does nothing if the target lacks the field; otherwise it stashes the string and sets the
        /// field to null, so the encoded lists are not kept as the field's value.
        /// </summary>
        private void SaveFakeFieldValue(Configuration.CheckboxSet item)
        {
            var inputTarget = LocalContext.InputTargetEntity;
            var fakeFieldName = item.FakeSavingField;
            if (!inputTarget.Contains(fakeFieldName)) return;

            var fieldValue = inputTarget.GetAttributeValue<string>(fakeFieldName);
            var key = SharedVariableKeyPrefix + fakeFieldName;
            LocalContext.AddSharedVariable(key, fieldValue);
            inputTarget[fakeFieldName] = null;
        }

        /// <summary>
        /// Must run before UpdateRelations in the same pipeline, because that method reads only the
        /// shared variables set here.
        /// </summary>
        public void PrepareRelationsUpdate()
        {
            if (!this.ProcessRequired) return;

            foreach (var item in ConfigurationEntity.CheckboxSets)
            {
                SaveFakeFieldValue(item);
            }
        }

		/// <summary>
		/// Each configured checkbox set is handled in turn; an exception in one stops the rest.
		/// </summary>
		public void UpdateRelations()
		{
            if (!this.ProcessRequired) return;

			foreach (var item in ConfigurationEntity.CheckboxSets)
			{
				this.ProcessSetting(item);
			}
		}

        /// <summary>
        /// Sets with no saved value, a blank value or a malformed value are skipped silently; an
        /// unknown relationship throws.
        /// </summary>
        private void ProcessSetting(Configuration.CheckboxSet item)
        {
            var localContext = this.LocalContext;
            var fakeFieldName = item.FakeSavingField;
            var key = SharedVariableKeyPrefix + fakeFieldName;
            var savedValue = localContext.GetSharedVariable(key, true);
            if (savedValue == null) return;

            var value = savedValue.ToString();
            if (string.IsNullOrWhiteSpace(value)) return;

            var idSets = value.Split(this.pairSeparator);
            // The text must contain exactly one '|': "A;B|C" gives checked {A,B} and unchecked
            // {C}, "A;B" gives one part and is skipped, and "|" gives two empty lists and changes
            // nothing.
            if (idSets.Length != 2) return;

            var checkedItemIds = idSets[0];
            var uncheckedItemIds = idSets[1];

            var checkedIds = checkedItemIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // The Select is deferred, so a bad id throws FormatException only when the lists are
            // enumerated by Except or Intersect later on.
            var checkedIdList = checkedIds.Select(r => new Guid(r));

            var uncheckedIds = uncheckedItemIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var uncheckedIdList = uncheckedIds.Select(r => new Guid(r));

            var schemaName = item.RelationshipName;
            var relationship = this.GetRelationship(schemaName);
            if (relationship == null)
            {
                throw new InvalidPluginExecutionException(string.Format("Relationship {0} is not found.", schemaName));
            }

            // Any relationship that is not many-to-many goes to the one-to-many handler.
            if (relationship is ManyToManyRelationshipMetadata)
            {
                this.ProcessManyToManyRelationship((ManyToManyRelationshipMetadata)relationship, checkedIdList, uncheckedIdList);
            }
            else
            {
                this.ProcessOneToManyRelationship((OneToManyRelationshipMetadata)relationship, checkedIdList, uncheckedIdList);
            }
        }

        /// <summary>
        /// Only custom relationships are handled; the code decides which intersect column refers to
        /// the target and which to the related entity, then applies only the differences. With
        /// existing {A,B}, checked {B,C} and unchecked {A,D}, C is associated and A is
        /// disassociated.
        /// </summary>
        private void ProcessManyToManyRelationship(ManyToManyRelationshipMetadata relationshipMetadata, IEnumerable<Guid> checkedIdList, IEnumerable<Guid> uncheckedIdList)
        {
            var schemaName = relationshipMetadata.SchemaName;
            if (relationshipMetadata.IsCustomRelationship == false)
            {
                throw new InvalidPluginExecutionException(string.Format("This out-of-box relationship ({0}) is not supported yet.", schemaName));
            }

            var orgContext = LocalContext.OrganizationContext;
            var inputTarget = LocalContext.InputTargetEntity;
            var inputTargetTableName = inputTarget.LogicalName;
            string entity1IntersectAttribute;
            string entity2LogicalName, entity2IntersectAttribute;

            // When the target is Entity1 the columns are used as given; otherwise they are
            // swapped, so "entity1" always means the target's side and "entity2" the related side.
            // On a self-referencing relationship the first branch is always taken.
            if (relationshipMetadata.Entity1LogicalName == inputTargetTableName)
            {
                entity1IntersectAttribute = relationshipMetadata.Entity1IntersectAttribute;
                entity2LogicalName = relationshipMetadata.Entity2LogicalName;
                entity2IntersectAttribute = relationshipMetadata.Entity2IntersectAttribute;
            }
            else
            {
                entity1IntersectAttribute = relationshipMetadata.Entity2IntersectAttribute;
                entity2LogicalName = relationshipMetadata.Entity1LogicalName;
                entity2IntersectAttribute = relationshipMetadata.Entity1IntersectAttribute;
            }

            var intersectEntityName = relationshipMetadata.IntersectEntityName;

            // Reads the intersect rows whose target-side column equals the target's id, returning
            // only the related-side ids that are linked now.
            var existingRelations = orgContext.CreateQuery(intersectEntityName)
                .Where(r => r[entity1IntersectAttribute] != null &&
                    (Guid)r[entity1IntersectAttribute] == inputTarget.Id)
                .Select(r => (Guid)r[entity2IntersectAttribute])
                .ToList();

            // Ids that are checked but already linked are dropped, so no duplicate association is
            // requested.
            var toAssociate = checkedIdList.Except(existingRelations)
                .Select(r => new EntityReference(entity2LogicalName, r))
                .ToList();
            Associate(schemaName, toAssociate);

            // Only unchecked ids that are actually linked are disassociated; the rest are ignored.
            var toDisassociate = uncheckedIdList.Intersect(existingRelations)
                .Select(r => new EntityReference(entity2LogicalName, r))
                .ToList();
            Disassociate(schemaName, toDisassociate);
        }

        /// <summary>
        /// Always throws, so a configured one-to-many relationship fails the whole operation.
        /// </summary>
        private void ProcessOneToManyRelationship(OneToManyRelationshipMetadata relationshipMetadata, IEnumerable<Guid> checkedIdList, IEnumerable<Guid> uncheckedIdList)
        {
            throw new InvalidPluginExecutionException(string.Format("{0} relationship is 'one to many'. This type of relations is not implemented yet.", relationshipMetadata.SchemaName));
        }

        /// <summary>
        /// With a null or empty list no request is sent; otherwise one AssociateRequest links all
        /// the ids to the target through the context's OrganizationService.
        /// </summary>
        private void Associate(string relationshipName, IList<EntityReference> ids)
        {
            if (ids == null || ids.Count == 0) return;
            var localContext = LocalContext;

            var inputTarget = localContext.InputTargetEntity;
            var req = new AssociateRequest()
            {
                Target = inputTarget.ToEntityReference(),
                Relationship = new Relationship(relationshipName),
                RelatedEntities = new EntityReferenceCollection(ids)
            };

            var orgSrv = localContext.OrganizationService;
            orgSrv.Execute(req);
        }

        /// <summary>
        /// Mirrors Associate: one DisassociateRequest for all ids, skipped when the list is empty.
        /// </summary>
        private void Disassociate(string relationshipName, IList<EntityReference> ids)
        {
            if (ids == null || ids.Count == 0) return;
            var localContext = LocalContext;

            var inputTarget = localContext.InputTargetEntity;
            var req = new DisassociateRequest()
            {
                Target = inputTarget.ToEntityReference(),
                Relationship = new Relationship(relationshipName),
                RelatedEntities = new EntityReferenceCollection(ids)
            };

            var orgSrv = localContext.OrganizationService;
            orgSrv.Execute(req);
        }

        /// <summary>
        /// Looks up the relationship by schema name through the system-user service, whatever user
        /// the calls in Associate and Disassociate run under.
        /// </summary>
        private RelationshipMetadataBase GetRelationship(string name)
        {
            var orgSrv = LocalContext.OrganizationServiceAsSystemUser;
            var req = new RetrieveRelationshipRequest()
            {
                Name = name
            };
            var resp = (RetrieveRelationshipResponse)orgSrv.Execute(req);
            return resp.RelationshipMetadata;
        }
    }
}
