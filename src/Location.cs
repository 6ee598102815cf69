using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace JetLoginTool.Engine
{
    /// <summary> A network whose Jet login service the engine can log in to. </summary>
    public class Location
    {
        private const string LOCATIONS_FILE = "locations.xml";

        public string Name { get; set; }
        public string JetLoginUrl { get; set; }
        public string JetPopupTextUrl { get; set; }
        public string LogoutUrl { get; set; }
        public string InternalUrl { get; set; }

        /// <summary> Reads the locations shipped beside the program. </summary>
        /// <returns> the locations, in the order the file lists them. </returns>
        public static List<Location> loadLocations()
        {
            XmlSerializer serialiser = new XmlSerializer(typeof(List<Location>));
            using (Stream stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOCATIONS_FILE)))
            {
                return (List<Location>)serialiser.Deserialize(stream);
            }
        }
    }
}
