namespace LANLAVIO.DataCore.Client.Serialisation
{
    /// <summary>
    /// The purpose of a serialiser is to convert to/from an external data
    /// representation (i.e. that you need to transmit or receive an external
    /// server).
    /// 
    /// All internal mappings and manipulations are handled in the native
    /// classes.
    /// </summary>
    internal interface ISerialiser
    {
        /// <summary>
        /// Serialises an object to and external data representation.
        /// </summary>
        /// <param name="obj">The Object instance you want serialise.</param>
        /// <returns>A string representing the internal data serialised 
        /// to the external representation.</returns>
        string Serialise(object obj);


        /// <summary>
        /// Deserialises an external data representation to an internal
        /// structure.
        /// </summary>
        /// <typeparam name="T">The internal data structure desired from
        /// deserialising.</typeparam>
        /// <param name="content">An external data representation.</param>
        /// <returns>A populated internal data structure instance.</returns>
        T Deserialise<T>(string content) where T : class;
    }
}
