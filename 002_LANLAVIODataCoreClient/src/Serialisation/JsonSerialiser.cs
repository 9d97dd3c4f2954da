using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using LANLAVIO.DataCore.Resources.Site;

namespace LANLAVIO.DataCore.Client.Serialisation
{
    /// <summary>
    /// JsonSerialiser wraps the Newtonsoft.Json library and 
    /// presents an ISerialiser interface.
    /// 
    /// This class is intended as an internal-only class and so its
    /// constructor is specified as internal.
    /// 
    /// The purpose of a serialiser is to be pass-to-wire and receive-from-wire 
    /// (i.e. that you need to transmit to or receive an external server).
    /// 
    /// All internal mappings and manipulations are handled in the native
    /// classes.
    /// </summary>
    class JsonSerialiser : ISerialiser
    {
        /// <summary>
        /// Sets the default Newtonsoft.Json settings: camel case names,
        /// null values ignored, no indentation and the ChannelNumber converter.
        /// </summary>
        internal JsonSerialiser()
        {
            // This replaces the process-wide JsonConvert.DefaultSettings, so every JsonConvert
            // call anywhere in the application picks these up, and only after this constructor has
            // run.
            JsonConvert.DefaultSettings = () =>
            {
                DefaultContractResolver contractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                };

                // Ignoring nulls means unset properties are left out of request bodies entirely.
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.None,
                    ContractResolver = contractResolver
                };

                // The converter is inserted at index 0 so it is consulted before any other
                // converter that could handle ChannelNumber.
                settings.Converters.Insert(0, new ChannelNumberEnumConverter());

                return settings;
            };
        }


        /// <summary>
        /// Serialises an object to and external json representation.
        /// </summary>
        /// <param name="obj">Internally representing the date you want serialise.</param>
        /// <returns>A string representing the internal data serialised
        /// to the external representation.</returns>
        public string Serialise(object obj)
        {
            // This relies on the global defaults set in the constructor, with no settings passed
            // here.
            return JsonConvert.SerializeObject(obj);
        }


        /// <summary>
        /// Deserialises an external data representation to an internal
        /// structure.
        /// </summary>
        /// <typeparam name="T">The internal data structure desired from
        /// deserialising.</typeparam>
        /// <param name="content">An external data representation, in this case
        /// JSON.</param>
        /// <returns>A populated internal data structure instance.</returns>
        public T Deserialise<T>(string content) where T : class
        {
            // As with Serialise, the camel-case resolver and the converter apply only through
            // DefaultSettings.
            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
