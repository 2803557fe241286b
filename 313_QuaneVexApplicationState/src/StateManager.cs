/*
 * Gathers application state from pluggable providers through one shared instance. Providers are
 * added with register or removed with unregister, and getState concatenates the sections of each
 * registered provider in registration order.
 */
using QuaneVex.Interfaces.ApplicationState;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.ApplicationState
{
    public class StateManager
    {
        public static readonly StateManager Instance = new StateManager();

        private List<IApplicationStateProvider> providers = new List<IApplicationStateProvider>();

        private StateManager()
        {

        }

        public void register(IApplicationStateProvider provider)
        {
            // Contains uses the provider's equality, so registering the same provider twice keeps
            // a single copy.
            if (!this.providers.Contains(provider))
            {
                this.providers.Add(provider);
            }
        }

        public void unregister(IApplicationStateProvider provider)
        {
            if (this.providers.Contains(provider))
            {
                this.providers.Remove(provider);
            }
        }

        public List<IApplicationStateSection> getState()
        {
            List<IApplicationStateSection> result = new List<IApplicationStateSection>();

            // Sections are not merged by name, so two providers returning equally named sections
            // yield both, and each provider is queried again on every call.
            foreach (var provider in this.providers)
            {
                foreach (var section in provider.getState())
                {
                    result.Add(section);
                }
            }

            return result;
        }
    }
}
