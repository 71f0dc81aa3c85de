namespace TuneMultiCheckBox.BusinessLogic
{
    using Microsoft.Xrm.Sdk;

    public abstract class ManagerBase<TEntity> where TEntity : Entity
    {
        protected ManagerBase(PluginBase<TEntity>.LocalPluginContext localContext)
        {
            this.LocalContext = localContext;
        }

        protected PluginBase<TEntity>.LocalPluginContext LocalContext { get; private set; }

        /// <summary>
        /// The manager changes the Target before the save and hands values from the pre-operation
        /// step to the post-operation step through shared variables, so it works only in a
        /// synchronous pre- or post-operation step.
        /// </summary>
        protected void ValidateContext()
        {
            var context = this.LocalContext.PluginExecutionContext;
            if (context.Mode != (int)Mode.Synchronous)
            {
                throw new InvalidPluginExecutionException("The step must be registered as synchronous.");
            }

            if (context.Stage != (int)Stage.PreOperation && context.Stage != (int)Stage.PostOperation)
            {
                throw new InvalidPluginExecutionException(string.Format("Stage {0} is not supported: register the step as pre-operation or post-operation.", context.Stage));
            }
        }
    }
}
