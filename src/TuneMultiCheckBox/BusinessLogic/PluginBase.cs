/*
 * Implements IPlugin so that a derived class lists its handlers and the platform's single Execute
 * call is routed to them. The derived constructor fills a list of (stage, message, handler)
 * entries. Execute builds one LocalPluginContext from the service provider and invokes, in
 * registration order, every entry whose stage and message name match the execution context,
 * passing that same context to each. LocalPluginContext reads input parameters by name, creates
 * the user and system-user organisation services on first use and then reuses them, wraps them in
 * CrmContext instances, and reads and writes SharedVariables.
 */
namespace TuneMultiCheckBox.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBox.Entities;
    using TuneMultiCheckBox.Utils;

    /// <summary>
    /// Base of the plug-in classes that the platform calls. A derived class registers its steps;
    /// Execute runs the handlers whose stage and message match the execution context.
    /// </summary>
    public abstract class PluginBase<TEntity> : IPlugin where TEntity : Entity
    {
        /// <summary>
        /// Entries keep their registration order. The same stage and message may be added twice,
        /// and then both handlers run.
        /// </summary>
        private readonly List<Tuple<Stage, string, Action<LocalPluginContext>>> steps =
            new List<Tuple<Stage, string, Action<LocalPluginContext>>>();

        protected void RegisterStep(Stage stage, string messageName, Action<LocalPluginContext> handler)
        {
            this.steps.Add(Tuple.Create(stage, messageName, handler));
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            var localContext = new LocalPluginContext(serviceProvider);
            var context = localContext.PluginExecutionContext;
            // Stage is cast to int to compare with the context's value, and the message match is
            // ordinal and case-sensitive. The entity name is not checked, so a handler runs for
            // every entity that the step is registered on.
            foreach (var step in this.steps.Where(r => (int)r.Item1 == context.Stage && r.Item2 == context.MessageName))
            {
                step.Item3(localContext);
            }
        }

        public class LocalPluginContext
        {
            private readonly IOrganizationServiceFactory organizationServiceFactory;
            private IOrganizationService organizationService;
            private IOrganizationService organizationServiceAsSystemUser;

            public LocalPluginContext(IServiceProvider serviceProvider)
            {
                // GetService gives null for a type the provider lacks, and the casts then keep
                // null, so a later use of the factory throws NullReferenceException.
                this.PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                this.organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            }

            public IPluginExecutionContext PluginExecutionContext { get; private set; }

            /// <summary>
            /// The Target input parameter itself, so a change to it reaches the save.
            /// </summary>
            public TEntity InputTargetEntity
            {
                // The as cast gives null when there is no Target or when it is not a TEntity, e.g.
                // the EntityReference Target of a Delete.
                get { return this.GetInputParameter("Target") as TEntity; }
            }

            public string ParameterXml
            {
                // Null for any message that has no ParameterXml input, which is every message but
                // the publish ones.
                get { return this.GetInputParameter("ParameterXml") as string; }
            }

            public IOrganizationService OrganizationService
            {
                get
                {
                    // Created on first use for the calling user's id and reused for the life of
                    // this context, so all handlers of one Execute share it.
                    return this.organizationService ?? (this.organizationService =
                        this.organizationServiceFactory.CreateOrganizationService(this.PluginExecutionContext.UserId));
                }
            }

            public IOrganizationService OrganizationServiceAsSystemUser
            {
                get
                {
                    return this.organizationServiceAsSystemUser ?? (this.organizationServiceAsSystemUser =
                        this.organizationServiceFactory.CreateOrganizationServiceAsSystemUser(this.PluginExecutionContext.UserId));
                }
            }

            /// <summary>
            /// A new context on each call; the caller disposes it.
            /// </summary>
            public CrmContext OrganizationContext
            {
                get { return new CrmContext(this.OrganizationService); }
            }

            public CrmContext OrganizationContextAsSystemUser
            {
                get { return new CrmContext(this.OrganizationServiceAsSystemUser); }
            }

            /// <summary>
            /// Shared variables pass a value from one step to a later step of the same operation.
            /// </summary>
            public void AddSharedVariable(string key, object value)
            {
                // The indexer overwrites any value already stored under the key instead of
                // throwing.
                this.PluginExecutionContext.SharedVariables[key] = value;
            }

            public object GetSharedVariable(string key, bool remove)
            {
                object value;
                // An absent key gives null, so to the caller a stored null and a missing key look
                // the same.
                if (!this.PluginExecutionContext.SharedVariables.TryGetValue(key, out value))
                {
                    return null;
                }

                if (remove)
                {
                    // With remove set, the value can be taken only once, so a later step of the
                    // same operation no longer sees it.
                    this.PluginExecutionContext.SharedVariables.Remove(key);
                }

                return value;
            }

            private object GetInputParameter(string name)
            {
                object value;
                // TryGetValue leaves value null when the parameter is absent, so the properties
                // above return null rather than throwing.
                this.PluginExecutionContext.InputParameters.TryGetValue(name, out value);
                return value;
            }
        }
    }
}
