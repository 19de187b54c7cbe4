/*
 * XML-serializable display and version details; each property is written as an attribute on a
 * PerformanceSystemInfo root element.
 */
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.Performance.Utilities
{
    [XmlRoot("PerformanceSystemInfo")]
    public class PerformanceSystemInfo
    {
        [XmlAttribute]
        public bool InternalDisplayIsPresent { get; set; }
        [XmlAttribute]
        public double InternalDisplaySizeInInches { get; set; }
        [XmlAttribute]
        public string InsightsVersion { get; set; }
    }
}
