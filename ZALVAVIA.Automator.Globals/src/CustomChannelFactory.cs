using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;

namespace ZALVAVIA.Automator.Globals
{
    /// <summary>
    /// A channel factory whose client endpoint is read from a configuration file of its own
    /// instead of the program's configuration.
    /// </summary>
    public class CustomChannelFactory<T> : ChannelFactory<T>
    {
        public CustomChannelFactory(string configFilePath, string endpointName)
            : base(typeof(T))
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            ConfigurationChannelFactory<T> factory = new ConfigurationChannelFactory<T>(endpointName, config, null);
            InitializeEndpoint(factory.Endpoint.Binding, factory.Endpoint.Address);
            foreach (var behavior in factory.Endpoint.Behaviors)
            {
                if (!Endpoint.Behaviors.Contains(behavior.GetType()))
                    Endpoint.Behaviors.Add(behavior);
            }
        }
    }
}
