/*
 * Checks how the extension helpers read an attribute from a target entity and an optional earlier
 * image into one value holding old value, new value, effective value and modified flag. It covers
 * missing fields, empty strings, option sets, entity collections and property-name extraction. It
 * also checks that a service requested as system user runs as the organization's system user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Stubs;
using TuneMultiCheckBox;
using TuneMultiCheckBox.Entities;
using TuneMultiCheckBox.Utils;
using Xunit;

public class UtilsTests
{
    public string Name { get; set; }

    [Fact]
    public void GetValueReadsOldAndNewValue()
    {
        // The first entity is the new target and the second is the earlier image, as the
        // assertion's old and new values show.
        var value = new ExtendedEntity<Entity>(new Entity("account") { ["name"] = "new" }, new Entity("account") { ["name"] = "old" })
            .GetValue(() => this.Name);

        Assert.Equal(("old", "new", "new", true), (value.OldValue, value.NewValue, value.Value, value.IsModified));
    }

    [Fact]
    public void FieldNotSentIsNotModifiedAndKeepsOldValue()
    {
        // The target lacks the attribute, so the value falls back to the image's "old".
        var value = new Entity("account").GetExtendedValue<string>("name", new Entity("account") { ["name"] = "old" });

        Assert.False(value.IsModified);
        Assert.Equal("old", value.Value);
    }

    [Fact]
    public void EmptyStringIsTakenAsNull()
    {
        // "" versus null counts as unchanged, because an empty string reads as null.
        var value = new Entity("account") { ["name"] = "" }.GetExtendedValue<string>("name", new Entity("account") { ["name"] = null });

        Assert.False(value.IsModified);
        Assert.True(value.IsSetToNull);
        Assert.True(value.IsNull);
    }

    [Fact]
    public void OptionSetIsReadAsNullableEnum()
    {
        var target = new Entity("account") { ["mode"] = new OptionSetValue(1), ["empty"] = null };

        Assert.Equal(Mode.Asynchronous, target.GetExtendedValue<Mode?>("mode").NewValue);
        Assert.Null(target.GetExtendedValue<Mode?>("empty").NewValue);
    }

    [Fact]
    public void EntityCollectionIsReadAsTypedListAndComparedAsIdSet()
    {
        Entity a = new Entity("contact", Guid.NewGuid()), b = new Entity("contact", Guid.NewGuid());
        Entity Record(params Entity[] items) => new Entity("email") { ["to"] = new EntityCollection(items.ToList()) };

        // The order of the ids in the new value is kept, but comparison ignores order: b,a against
        // a,b is unmodified, while adding b counts as modified.
        var reordered = Record(b, a).GetExtendedValue<IEnumerable<Entity>>("to", Record(a, b));
        var added = Record(a, b).GetExtendedValue<IEnumerable<Entity>>("to", Record(a));
        var list = Record(b, a).GetExtendedValue<List<Entity>>("to", Record(a, b));

        Assert.Equal(new[] { b.Id, a.Id }, reordered.NewValue.Select(r => r.Id));
        Assert.False(reordered.IsModified);
        Assert.True(added.IsModified);
        Assert.Equal(new[] { b.Id, a.Id }, list.NewValue.Select(r => r.Id));
        Assert.False(list.IsModified);
    }

    [Fact]
    public void ExtractPropertyNameRejectsNonMemberExpression()
    {
        Assert.Throws<ArgumentException>(() => PropertyHelper.ExtractPropertyName(() => this.Name.Trim()));
    }

    [Fact]
    public void ServiceAsSystemUserRunsAsOrganisationSystemUser()
    {
        var systemUserId = Guid.NewGuid();
        var factory = new RecordingFactory();
        factory.Platform.AddProxyTypes(typeof(CrmContext).Assembly);
        factory.Platform.Create(new Entity("organization") { ["systemuserid"] = systemUserId });

        factory.CreateOrganizationServiceAsSystemUser(Guid.NewGuid());

        Assert.Equal(systemUserId, factory.UserIds.Last());
    }

    /// <summary>
    /// Stores each requested user id and returns the same Platform stub for every call.
    /// </summary>
    private class RecordingFactory : IOrganizationServiceFactory
    {
        public readonly Platform Platform = new Platform();
        public readonly List<Guid?> UserIds = new List<Guid?>();

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            UserIds.Add(userId);
            return Platform;
        }
    }
}
