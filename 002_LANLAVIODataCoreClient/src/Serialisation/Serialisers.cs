namespace LANLAVIO.DataCore.Client.Serialisation
{
    /// <summary>
    /// The Json property's initialiser constructs JsonSerialiser, which installs the global JSON
    /// defaults.
    /// </summary>
    static class Serialisers
    {
        /// <summary>
        /// The default serialiser used to transmit data is json.
        /// </summary>
        internal static ISerialiser Json { get; } = new JsonSerialiser();
    }
}
