/*
 * site is the data contract for one station's reading in the service's JSON array, filled by
 * DataContractJsonSerializer through JSON.parse. JSON wraps that serializer to turn UTF-8 text
 * into objects and objects back into text.
 */
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Runtime.Serialization;

namespace PM25_in
{
    [DataContract]
    public class site
    {
        /// <summary>
        /// Order sets the member order when writing; reading matches members by name.
        /// </summary>
        [DataMember(Order=0)]
        public double aqi;
        /// <summary>
        /// runOnce replaces null with 0 before parsing, so the double fields get 0 where the
        /// service gave no value.
        /// </summary>
        [DataMember(Order=1)]
        public string area;
        [DataMember(Order=2)]
        public double co;
        [DataMember(Order=3)]
        public double co_24h;
        [DataMember(Order=4)]
        public double no2;
        [DataMember(Order=5)]
        public double no2_24h;
        [DataMember(Order=6)]
        public double o3;
        [DataMember(Order=7)]
        public double o3_24h;
        [DataMember(Order=8)]
        public double o3_8h;
        [DataMember(Order=9)]
        public double o3_8h_24h;
        [DataMember(Order=10)]
        public double pm10;
        [DataMember(Order=11)]
        public double pm10_24h;
        [DataMember(Order=12)]
        public double pm2_5;
        [DataMember(Order=13)]
        public double pm2_5_24h;
        [DataMember(Order=14)]
        public string position_name;
        [DataMember(Order=15)]
        public string primary_pollutant;
        [DataMember(Order=16)]
        public string quality;
        [DataMember(Order=17)]
        public double so2;
        [DataMember(Order=18)]
        public double so2_24h;
        /// <summary>
        /// runOnce uses this as the key for both the duplicate check and the insert, with null sent
        /// as an empty string.
        /// </summary>
        [DataMember(Order=19)]
        public string station_code;
        /// <summary>
        /// Kept as text; runOnce rewrites it before parsing it into a DateTime.
        /// </summary>
        [DataMember(Order=20)]
        public string time_point;
    }
    public static class JSON
    {
        /// <summary>
        /// Throws when the text does not match T.
        /// </summary>
        public static T parse<T>(string jsonString) {

            // The string is encoded as UTF-8 bytes, because the serializer reads from a stream.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
        /// <summary>
        /// Serializes by the object's runtime type, so a null argument throws on GetType.
        /// </summary>
        public static string stringify(object jsonObject)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(jsonObject.GetType()).WriteObject(stream, jsonObject);
                // ToArray copies every written byte regardless of the stream's current position.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
