namespace TuneMultiCheckBoxPlugins
{
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBox;
    using TuneMultiCheckBox.BusinessLogic;
    using TuneMultiCheckBox.Logic.TuneMultiCheckBox;

    /// <summary>
    /// The plug-in class that the platform calls. Register it for these steps (all synchronous):
    /// Create and Update, pre-operation and post-operation, on each configured entity;
    /// PublishXml and PublishAllXml, post-operation.
    /// </summary>
    public class TuneMultiCheckBoxPlugin : PluginBase<Entity>
    {
        public TuneMultiCheckBoxPlugin()
        {
            foreach (var message in new[] { "Create", "Update" })
            {
                this.RegisterStep(Stage.PreOperation, message, r => new Manager(r).PrepareRelationsUpdate());
                this.RegisterStep(Stage.PostOperation, message, r => new Manager(r).UpdateRelations());
            }

            this.RegisterStep(Stage.PostOperation, "PublishXml", Manager.UpdateConfigAsNeeded);
            this.RegisterStep(Stage.PostOperation, "PublishAllXml", Manager.UpdateConfig);
        }
    }
}
