// Stand-in for the Dynamics 365 / Dataverse organisation server, which can't be had here: a plain
// in-memory organisation that holds records, entity and relationship metadata and the links of
// many-to-many relationships, and runs every request through the event pipeline (registered
// pre-operation steps, the core operation, post-operation steps) the way the platform calls a
// plug-in: as IPlugin.Execute(IServiceProvider). It covers only what the plug-in calls.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;

    public class Platform : IOrganizationService, IOrganizationServiceFactory
    {
        public const int PreOperation = 20;
        public const int PostOperation = 40;

        private readonly Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        private readonly List<EntityMetadata> entities = new List<EntityMetadata>();
        private readonly Dictionary<string, RelationshipMetadataBase> relationships = new Dictionary<string, RelationshipMetadataBase>();
        private readonly List<Tuple<string, int, IPlugin>> steps = new List<Tuple<string, int, IPlugin>>();
        private readonly Dictionary<string, Type> proxyTypes = new Dictionary<string, Type>();
        private int depth;

        public Guid UserId { get; } = Guid.NewGuid();

        /// <summary>A synchronous step: the plug-in runs for every request of that message at that stage.</summary>
        public void RegisterStep(string message, int stage, IPlugin plugin)
        {
            steps.Add(Tuple.Create(message, stage, plugin));
            AddProxyTypes(plugin.GetType().Assembly);
        }

        /// <summary>As on the platform, records of the early-bound types of an assembly marked ProxyTypesAssembly come back as those types.</summary>
        public void AddProxyTypes(Assembly assembly)
        {
            if (!assembly.IsDefined(typeof(ProxyTypesAssemblyAttribute), false)) return;
            foreach (var type in assembly.GetTypes().Where(r => typeof(Entity).IsAssignableFrom(r) && r.IsDefined(typeof(EntityLogicalNameAttribute), false)))
            {
                proxyTypes[type.GetCustomAttribute<EntityLogicalNameAttribute>().LogicalName] = type;
            }
        }

        /// <summary>Adds the relationship; a many-to-many one brings its intersect entity, as customizable as it.</summary>
        public void AddRelationship(RelationshipMetadataBase relationship)
        {
            relationships[relationship.SchemaName] = relationship;
            if (relationship is ManyToManyRelationshipMetadata manyToMany)
            {
                var intersect = new EntityMetadata { LogicalName = manyToMany.IntersectEntityName, IsCustomizable = manyToMany.IsCustomizable };
                typeof(EntityMetadata).GetProperty(nameof(EntityMetadata.IsIntersect)).SetValue(intersect, true);
                entities.Add(intersect);
            }
        }

        /// <summary>
        /// The user id is ignored and this same object is returned, so no user's security applies
        /// here; on the platform the service acts as the given user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId) => this;

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only the message, input parameters, user ids, Depth and PrimaryEntityName are set
            // here. PrimaryEntityId, OrganizationId and BusinessUnitId stay empty, and Mode stays
            // 0 (synchronous). The platform fills these from the request and the step
            // registration.
            var context = new PluginContext(this)
            {
                MessageName = request.RequestName, InputParameters = request.Parameters, UserId = UserId, InitiatingUserId = UserId,
                Depth = ++depth, PrimaryEntityName = (request.Parameters.TryGetValue("Target", out var t) ? t as Entity : null)?.LogicalName
            };
            // There is no transaction here: when a step throws, records written earlier in the
            // request stay. The platform rolls back a synchronous operation whose plug-in fails.
            try
            {
                RunSteps(context, PreOperation);
                var response = Core(request);
                context.OutputParameters = response.Results;
                RunSteps(context, PostOperation);
                return response;
            }
            finally
            {
                depth--;
            }
        }

        private void RunSteps(PluginContext context, int stage)
        {
            context.Stage = stage;
            foreach (var step in steps.Where(r => r.Item1 == context.MessageName && r.Item2 == stage))
            {
                step.Item3.Execute(context);
            }
        }

        private OrganizationResponse Core(OrganizationRequest request)
        {
            var response = new OrganizationResponse();
            switch (request)
            {
                case CreateRequest create:
                    var target = create.Target;
                    if (target.Id == Guid.Empty) target.Id = Guid.NewGuid();
                    target[target.LogicalName + "id"] = target.Id;
                    Table(target.LogicalName)[target.Id] = Copy(target, null);
                    response = new CreateResponse();
                    response.Results["id"] = target.Id;
                    break;
                case UpdateRequest update:
                    if (!Table(update.Target.LogicalName).TryGetValue(update.Target.Id, out var stored)) throw Fault($"{update.Target.LogicalName} {update.Target.Id} does not exist.");
                    foreach (var attribute in update.Target.Attributes)
                    {
                        if (attribute.Value == null) stored.Attributes.Remove(attribute.Key);
                        else stored[attribute.Key] = attribute.Value;
                    }
                    response = new UpdateResponse();
                    break;
                case RetrieveMultipleRequest retrieve:
                    // Only a QueryExpression is accepted, and its Orders, LinkEntities and paging
                    // are ignored. The platform applies these and also accepts FetchExpression and
                    // QueryByAttribute.
                    var query = (QueryExpression)retrieve.Query;
                    var rows = Table(query.EntityName).Values.Where(r => Matches(r, query.Criteria));
                    if (query.TopCount.HasValue) rows = rows.Take(query.TopCount.Value);
                    response = new RetrieveMultipleResponse();
                    response.Results["EntityCollection"] = new EntityCollection(rows.Select(r => Copy(r, query.ColumnSet)).ToList()) { EntityName = query.EntityName };
                    break;
                case RetrieveMetadataChangesRequest metadata:
                    response = new RetrieveMetadataChangesResponse();
                    var found = entities.Where(r => metadata.Query.Criteria.Conditions.All(c => Matches(r, c)));
                    var collection = new EntityMetadataCollection();
                    collection.AddRange(found);
                    response.Results["EntityMetadata"] = collection;
                    break;
                case RetrieveRelationshipRequest relationship:
                    response = new RetrieveRelationshipResponse();
                    response.Results["RelationshipMetadata"] = GetRelationship(relationship.Name);
                    break;
                case AssociateRequest associate:
                    var link = GetManyToMany(associate.Relationship.SchemaName);
                    // Each call adds a row, even for a pair that is already linked, and neither
                    // record is checked for existence; the platform faults on a duplicate
                    // association.
                    foreach (var related in associate.RelatedEntities)
                    {
                        var row = new Entity(link.IntersectEntityName) { Id = Guid.NewGuid() };
                        row[Side(link, associate.Target, true)] = associate.Target.Id;
                        row[Side(link, associate.Target, false)] = related.Id;
                        Table(row.LogicalName)[row.Id] = row;
                    }
                    break;
                case DisassociateRequest disassociate:
                    var unlink = GetManyToMany(disassociate.Relationship.SchemaName);
                    var table = Table(unlink.IntersectEntityName);
                    foreach (var related in disassociate.RelatedEntities)
                    {
                        var rowIds = table.Values.Where(r => Equals(r[Side(unlink, disassociate.Target, true)], disassociate.Target.Id)
                            && Equals(r[Side(unlink, disassociate.Target, false)], related.Id)).Select(r => r.Id).ToList();
                        rowIds.ForEach(r => table.Remove(r));
                    }
                    break;
                // Publishing does nothing here; only the registered steps run.
                case var publish when publish.RequestName == "PublishXml" || publish.RequestName == "PublishAllXml":
                    break;
                default:
                    throw new NotSupportedException(request.RequestName + " is not handled by the stand-in.");
            }

            return response;
        }

        /// <summary>The held relationship; a fault where there is none, as the server gives.</summary>
        private RelationshipMetadataBase GetRelationship(string name) =>
            relationships.TryGetValue(name, out var relationship) ? relationship : throw Fault($"Could not find relationship {name}.");

        private ManyToManyRelationshipMetadata GetManyToMany(string name) =>
            GetRelationship(name) as ManyToManyRelationshipMetadata ?? throw Fault($"{name} is not a many-to-many relationship.");

        /// <summary>The intersect attribute of the target's side (own) or of the other side.</summary>
        private static string Side(ManyToManyRelationshipMetadata link, EntityReference target, bool own) =>
            (link.Entity1LogicalName == target.LogicalName) == own ? link.Entity1IntersectAttribute : link.Entity2IntersectAttribute;

        /// <summary>
        /// Any logical name gets an empty table, whereas the platform faults for an entity that
        /// does not exist.
        /// </summary>
        private Dictionary<Guid, Entity> Table(string logicalName)
        {
            if (!tables.TryGetValue(logicalName, out var table)) tables[logicalName] = table = new Dictionary<Guid, Entity>();
            return table;
        }

        private Entity Copy(Entity source, ColumnSet columns)
        {
            var copy = proxyTypes.TryGetValue(source.LogicalName, out var type) ? (Entity)Activator.CreateInstance(type) : new Entity(source.LogicalName);
            copy.Id = source.Id;
            foreach (var attribute in source.Attributes.Where(r => r.Value != null && (columns == null || columns.AllColumns || columns.Columns.Contains(r.Key))))
            {
                copy[attribute.Key] = attribute.Value;
            }

            return copy;
        }

        private static bool Matches(Entity row, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(row, c)).Concat(filter.Filters.Select(f => Matches(row, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        private static bool Matches(Entity row, ConditionExpression condition)
        {
            row.Attributes.TryGetValue(condition.AttributeName, out var value);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return Equals(value, condition.Values[0]);
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.Null: return value == null;
                default: throw new NotSupportedException(condition.Operator + " is not handled by the stand-in.");
            }
        }

        private static bool Matches(EntityMetadata entity, MetadataConditionExpression condition)
        {
            var value = typeof(EntityMetadata).GetProperty(condition.PropertyName).GetValue(entity);
            if (value is BooleanManagedProperty managed) value = managed.Value;
            var equal = Equals(value, condition.Value);
            return condition.ConditionOperator == MetadataConditionOperator.Equals ? equal
                : condition.ConditionOperator == MetadataConditionOperator.NotEquals ? !equal
                : throw new NotSupportedException(condition.ConditionOperator + " is not handled by the stand-in.");
        }

        private static FaultException<OrganizationServiceFault> Fault(string message) =>
            new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));

        public Guid Create(Entity entity) => (Guid)Execute(new CreateRequest { Target = entity }).Results["id"];

        public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

        public EntityCollection RetrieveMultiple(QueryBase query) =>
            ((RetrieveMultipleResponse)Execute(new RetrieveMultipleRequest { Query = query })).EntityCollection;

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => throw new NotSupportedException("The plug-in does not call Retrieve.");

        public void Delete(string entityName, Guid id) => throw new NotSupportedException("The plug-in does not call Delete.");
    }

    /// <summary>The execution context of one request; it also hands out the services, as the platform's service provider does.</summary>
    public class PluginContext : IPluginExecutionContext, IServiceProvider
    {
        private readonly Platform platform;

        public PluginContext(Platform platform) => this.platform = platform;

        /// <summary>
        /// Only these two services are offered. Any other type, such as ITracingService, gives null
        /// here, while the platform supplies it.
        /// </summary>
        public object GetService(Type serviceType) =>
            serviceType == typeof(IPluginExecutionContext) ? this : serviceType == typeof(IOrganizationServiceFactory) ? platform : (object)null;

        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; }
        public ParameterCollection OutputParameters { get; set; }
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }
}
