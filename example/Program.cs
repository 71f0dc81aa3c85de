// Does the platform's part and no more, on the in-memory stand-in of stubs/: the shipped
// configuration web resource, the organisation's system user, the configured custom many-to-many
// relationship and the plug-in's steps; then it saves one account once per command-line value
// ("checked ids|unchecked ids") into its fake field and prints the account's links after each save.
using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using TuneMultiCheckBoxPlugins;

var platform = new Platform();
var config = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TuneMultiCheckBox", "WebResources", "config.xml"));
platform.Create(new Entity("webresource") { ["name"] = "tunecrm_TuneCrmTools/xml/TuneMultiCheckBox/config.xml", ["content"] = Convert.ToBase64String(config) });
platform.Create(new Entity("organization") { ["systemuserid"] = Guid.NewGuid() });
platform.AddRelationship(new ManyToManyRelationshipMetadata
{
    SchemaName = "tunecrm_account_category", IsCustomRelationship = true, IsCustomizable = new BooleanManagedProperty(true),
    IntersectEntityName = "tunecrm_account_category",
    Entity1LogicalName = "account", Entity1IntersectAttribute = "accountid",
    Entity2LogicalName = "tunecrm_category", Entity2IntersectAttribute = "tunecrm_categoryid",
});

var plugin = new TuneMultiCheckBoxPlugin();
foreach (var message in new[] { "Create", "Update" })
{
    platform.RegisterStep(message, Platform.PreOperation, plugin);
    platform.RegisterStep(message, Platform.PostOperation, plugin);
}
platform.RegisterStep("PublishXml", Platform.PostOperation, plugin);
platform.RegisterStep("PublishAllXml", Platform.PostOperation, plugin);

var accountId = Guid.Empty;
foreach (var value in args)
{
    var account = new Entity("account", accountId) { ["tunecrm_categories"] = value };
    if (accountId == Guid.Empty) accountId = platform.Create(account);
    else platform.Update(account);

    var links = new QueryExpression("tunecrm_account_category") { ColumnSet = new ColumnSet("tunecrm_categoryid") };
    links.Criteria.AddCondition("accountid", ConditionOperator.Equal, accountId);
    var linked = platform.RetrieveMultiple(links).Entities.Select(r => r["tunecrm_categoryid"]);
    Console.WriteLine($"{value} -> linked: {string.Join(";", linked)}");
}
