/*
 * Runs the plug-in end to end on the in-memory Platform. xUnit builds a new instance for each
 * test, so each test gets a fresh platform that holds the shipped config.xml as a web resource and
 * an organization record. The plug-in is registered for Create and Update at pre- and
 * post-operation, and for PublishXml and PublishAllXml at post-operation. Tests save accounts with
 * a "checked|unchecked" value in tunecrm_categories, then read back the intersect rows and the
 * stored record. Each test adds its own relationship, which decides whether
 * tunecrm_account_category exists and what kind it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using TuneMultiCheckBox.Logic.TuneMultiCheckBox;
using TuneMultiCheckBoxPlugins;
using Xunit;

// Manager caches its configuration in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private const string ConfigName = "tunecrm_TuneCrmTools/xml/TuneMultiCheckBox/config.xml";
    private readonly Platform platform = new Platform();
    private readonly Guid configId;
    private readonly Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

    public PluginTests()
    {
        // These fields are static, so they must be cleared here; otherwise a configuration loaded
        // in one test would leak into the next.
        Manager.Config = null;
        Manager.ExcludedEntityList = null;
        // The id is kept so that tests can rewrite this same web resource. The file path is
        // relative to the working directory.
        configId = platform.Create(new Entity("webresource") { ["name"] = ConfigName, ["content"] = Convert.ToBase64String(File.ReadAllBytes("TuneMultiCheckBox/WebResources/config.xml")) });
        platform.Create(new Entity("organization") { ["systemuserid"] = Guid.NewGuid() });
        var plugin = new TuneMultiCheckBoxPlugin();
        foreach (var message in new[] { "Create", "Update" })
        {
            platform.RegisterStep(message, Platform.PreOperation, plugin);
            platform.RegisterStep(message, Platform.PostOperation, plugin);
        }

        platform.RegisterStep("PublishXml", Platform.PostOperation, plugin);
        platform.RegisterStep("PublishAllXml", Platform.PostOperation, plugin);
    }

    [Fact]
    public void SaveLinksCheckedAndUnlinksUncheckedIdsWithoutSavingFakeField()
    {
        // Saving "a;b|" on create should link a and b and leave the fake field unstored. Saving
        // "c|a" on update then unlinks a and links c, while b, which is in neither list, stays:
        // the result is b and c.
        AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = true });

        var id = Save($"{a};{b}|");
        Assert.Equal(Sorted(a, b), Links(id));
        Assert.False(Stored("account", id).Contains("tunecrm_categories"));

        Save($"{c}|{a}", id);
        Assert.Equal(Sorted(b, c), Links(id));
    }

    [Fact]
    public void ConfigurationIsReadFromWebResource()
    {
        // The test expects that creating any record, even an unconfigured contact, leaves
        // Manager.Config loaded from the web resource.
        platform.Create(new Entity("contact"));

        var entity = Assert.Single(Manager.Config.Entities);
        var checkboxSet = Assert.Single(entity.CheckboxSets);
        Assert.Equal(("account", "tunecrm_categories", "tunecrm_account_category"), (entity.LogicalName, checkboxSet.FakeSavingField, checkboxSet.RelationshipName));
    }

    [Theory]
    [InlineData("")]
    [InlineData("x|y|z")]
    public void EmptyOrMalformedValueLeavesLinksAlone(string value)
    {
        AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = true });
        // The first save links only a. The second value, either empty or with three parts, must
        // change nothing.
        var id = Save($"{a}|");

        Save(value, id);

        Assert.Equal(Sorted(a), Links(id));
    }

    [Fact]
    public void EntityNotConfiguredIsSkipped()
    {
        // No relationship is added, and contact is not in the shipped configuration, so the value
        // must be stored exactly as given.
        var id = platform.Create(new Entity("contact") { ["tunecrm_categories"] = $"{a}|" });

        Assert.Equal($"{a}|", Stored("contact", id)["tunecrm_categories"]);
    }

    [Fact]
    public void NonCustomizableIntersectEntityIsSkipped()
    {
        // The relationship is neither custom nor customizable, and Platform copies that
        // IsCustomizable value onto the intersect entity tunecrm_locked. The configuration below
        // then lists that same entity.
        AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = false, IsCustomizable = new BooleanManagedProperty(false), IntersectEntityName = "tunecrm_locked" });
        SetConfig("<configuration><entity logicalName='tunecrm_locked'><checkboxSet fakeSavingField='tunecrm_categories' relationshipName='tunecrm_account_category' /></entity></configuration>");
        Manager.Config = null; // as in a new process: the update above ran the plug-in, which cached the old configuration

        var id = platform.Create(new Entity("tunecrm_locked") { ["tunecrm_categories"] = $"{a}|" });

        Assert.Equal($"{a}|", Stored("tunecrm_locked", id)["tunecrm_categories"]);
    }

    [Fact]
    public void SaveAtDepthAboveOneIsSkipped()
    {
        AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = true });
        // NestedSave creates an account inside the contact's post-operation step, so the account
        // save runs at depth 2. It must end up with no links and its fake field stored.
        var nested = new NestedSave($"{a}|");
        platform.RegisterStep("Create", Platform.PostOperation, nested);

        platform.Create(new Entity("contact"));

        Assert.Empty(Links(nested.AccountId));
        Assert.Equal($"{a}|", Stored("account", nested.AccountId)["tunecrm_categories"]);
    }

    [Theory]
    [InlineData(null, "Could not find relationship")]
    [InlineData(false, "out-of-box relationship")]
    [InlineData(true, "'one to many'")]
    public void UnsupportedRelationshipThrows(bool? oneToMany, string message)
    {
        // null adds no relationship, false adds a many-to-many that is not custom, and true adds a
        // one-to-many under the same name. ThrowsAny accepts the FaultException that Platform
        // gives in the first case as well as a plug-in exception.
        if (oneToMany == true) AddRelationship(new OneToManyRelationshipMetadata());
        if (oneToMany == false) AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = false });

        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Save($"{a}|")).Message);
    }

    [Theory]
    [InlineData("other/config.xml", "PGNvbmZpZ3VyYXRpb24vPg==", "is not found")]
    [InlineData(ConfigName, "not xml", "can't be read")]
    public void MissingOrUnreadableConfigurationThrows(string name, string content, string message)
    {
        // The first row renames the record so that no web resource has the configured name. The
        // second row's content has six characters once base64 decoding skips the space, which is
        // not a multiple of four, so decoding fails. Both messages name ConfigName.
        platform.Update(new Entity("webresource", configId) { ["name"] = name, ["content"] = content });
        Manager.Config = null;

        var error = Assert.Throws<InvalidPluginExecutionException>(() => Save($"{a}|"));
        Assert.Equal($"tuneMultiCheckBox configuration file / webresource ({ConfigName}) {message}.", error.Message);
    }

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, true)]
    public void PublishingReloadsConfigurationAsNeeded(bool publishXml, bool otherWebResource, bool reloaded)
    {
        AddRelationship(new ManyToManyRelationshipMetadata { IsCustomRelationship = true });
        Save($"{a}|");
        // The save above loaded the configuration. This replaces it with one that lists no
        // entities, which takes effect only if the plug-in reloads it.
        SetConfig("<configuration />");

        // Expected outcomes: PublishXml naming the config's id reloads, PublishXml naming another
        // web resource does not, and PublishAllXml reloads. The id is written in braces through
        // the B format.
        var id = publishXml ? (otherWebResource ? Guid.NewGuid() : configId) : Guid.Empty;
        platform.Execute(publishXml
            ? new PublishXmlRequest { ParameterXml = $"<importexportxml><webresources><webresource>{id:B}</webresource></webresources></importexportxml>" }
            : new PublishAllXmlRequest());
        var next = Save($"{b}|");

        // After a reload, account is no longer configured, so the field is stored and b stays
        // unlinked. Without a reload, the old configuration links b and drops the field.
        Assert.Equal(reloaded, Stored("account", next).Contains("tunecrm_categories"));
        Assert.Equal(reloaded ? Sorted() : Sorted(b), Links(next));
    }

    private void AddRelationship(RelationshipMetadataBase relationship)
    {
        // Every relationship gets the configured name. For a many-to-many, ??= keeps the values a
        // test set and fills in the rest, and the two sides are always account/accountid and
        // tunecrm_category/tunecrm_categoryid.
        relationship.SchemaName = "tunecrm_account_category";
        if (relationship is ManyToManyRelationshipMetadata manyToMany)
        {
            manyToMany.IntersectEntityName ??= "tunecrm_account_category";
            manyToMany.IsCustomizable ??= new BooleanManagedProperty(true);
            (manyToMany.Entity1LogicalName, manyToMany.Entity1IntersectAttribute) = ("account", "accountid");
            (manyToMany.Entity2LogicalName, manyToMany.Entity2IntersectAttribute) = ("tunecrm_category", "tunecrm_categoryid");
        }

        platform.AddRelationship(relationship);
    }

    /// <summary>
    /// Only the content changes. This Update also runs the plug-in's Update steps, as any save
    /// does.
    /// </summary>
    private void SetConfig(string xml) =>
        platform.Update(new Entity("webresource", configId) { ["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) });

    private Guid Save(string value, Guid id = default)
    {
        var account = new Entity("account", id) { ["tunecrm_categories"] = value };
        // The default Guid means a new record, and Create returns its id; otherwise the record is
        // updated and the given id is returned.
        if (id == default) return platform.Create(account);
        platform.Update(account);
        return id;
    }

    private Entity Stored(string logicalName, Guid id)
    {
        var query = new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) };
        // Filters on the primary id attribute, which Platform's Create fills as the logical name
        // plus "id". Single throws unless exactly one row matches.
        query.Criteria.AddCondition(logicalName + "id", ConditionOperator.Equal, id);
        return platform.RetrieveMultiple(query).Entities.Single();
    }

    private List<Guid> Links(Guid accountId)
    {
        var query = new QueryExpression("tunecrm_account_category") { ColumnSet = new ColumnSet("tunecrm_categoryid") };
        query.Criteria.AddCondition("accountid", ConditionOperator.Equal, accountId);
        // The ids are sorted so that comparisons do not depend on the order of intersect rows;
        // Sorted does the same to the expected ids.
        return platform.RetrieveMultiple(query).Entities.Select(r => (Guid)r["tunecrm_categoryid"]).OrderBy(r => r).ToList();
    }

    private static List<Guid> Sorted(params Guid[] ids) => ids.OrderBy(r => r).ToList();

    /// <summary>Another plug-in whose contact step saves an account, so that save runs at depth 2.</summary>
    private class NestedSave : IPlugin
    {
        private readonly string value;

        public NestedSave(string value) => this.value = value;

        public Guid AccountId { get; private set; }

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Only a contact create triggers the nested save. Without this check, the account's
            // own Create would run this step again and recurse without end.
            if (context.PrimaryEntityName != "contact") return;
            AccountId = factory.CreateOrganizationService(context.UserId).Create(new Entity("account") { ["tunecrm_categories"] = value });
        }
    }
}
