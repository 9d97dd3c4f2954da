using LANLAVIO.DataCore.Resources.Site;
using Newtonsoft.Json;
using System;

namespace LANLAVIO.DataCore.Client.Serialisation
{
    /// <summary>
    /// When ChannelNumber is returned from the Core API it is potentially returned as an int.
    /// When the date is consumed by the webcore/webcorr/dxmic API, only the enums ChannelNumber values are valid.
    /// Convert any ints that slip into their equivaluent enums
    /// </summary>
    class ChannelNumberEnumConverter : JsonConverter<ChannelNumber>
    {
        public override void WriteJson(JsonWriter writer, ChannelNumber value, JsonSerializer serializer)
        {
            // Values are always written as their integer, never as the enum name.
            writer.WriteValue((int)value);
        }

        public override ChannelNumber ReadJson(JsonReader reader, Type objectType, ChannelNumber existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(int))
            {
                return ((ChannelNumber)reader.Value);
            }

            // Text that is neither a ChannelNumber name nor a number becomes Unknown rather than
            // throwing. Numeric text such as "2" parses through Enum.TryParse.
            if (!Enum.TryParse<ChannelNumber>(reader.Value.ToString(), out ChannelNumber returnValue))
                return ChannelNumber.Unknown;
            else
                return returnValue;
        }
    }
}
