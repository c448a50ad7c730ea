namespace MelviLin.DVDProfiler.DVDProfilerXML.Version351
{
    using System.Xml.Serialization;

    /// <summary>
    /// The root of DVD Profiler's Collection.xml export (version 3.5.1).
    /// </summary>
    [XmlRoot("Collection")]
    public class CollectionType351
    {
        /// <summary>
        /// Each &lt;DVD&gt; sits directly under &lt;Collection&gt;, with no wrapping list element.
        /// </summary>
        [XmlElement("DVD")]
        public DVDType[] DVD { get; set; }
    }
}
