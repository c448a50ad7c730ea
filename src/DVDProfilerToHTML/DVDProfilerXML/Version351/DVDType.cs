/*
 * XmlSerializer maps each <DVD> element of the collection onto these classes. Properties without
 * attributes are read from child elements of the same name, and the Person properties and the
 * Review properties are read from XML attributes. Every value is kept as the string found in the
 * file, so years, times and ratings reach the templates unparsed. Actors and Credits are read from
 * a wrapper element whose items ActorType and CrewMemberType describe. An element or attribute
 * that is absent leaves its property null.
 */
namespace MelviLin.DVDProfiler.DVDProfilerXML.Version351
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// One &lt;DVD&gt; of the collection; the template engine reads its properties by name.
    /// </summary>
    public class DVDType
    {
        public String ID { get; set; }

        public String UPC { get; set; }

        public String CollectionNumber { get; set; }

        public String CollectionType { get; set; }

        public String Title { get; set; }

        public String DistTrait { get; set; }

        public String OriginalTitle { get; set; }

        public String CountryOfOrigin { get; set; }

        /// <summary>
        /// Held as text rather than a number, so a year is printed exactly as exported.
        /// </summary>
        public String ProductionYear { get; set; }

        public String Released { get; set; }

        public String RunningTime { get; set; }

        public String RatingSystem { get; set; }

        public String Rating { get; set; }

        public String CaseType { get; set; }

        public String SortTitle { get; set; }

        public String SRP { get; set; }

        public String Overview { get; set; }

        public String EasterEggs { get; set; }

        public String Notes { get; set; }

        /// <summary>
        /// Null when the DVD has no &lt;Review&gt; child, so a template section over it has nothing
        /// to print.
        /// </summary>
        public ReviewType Review { get; set; }

        /// <summary>
        /// Read from an &lt;Actors&gt; wrapper holding &lt;Actor&gt; items; an empty
        /// &lt;Actors/&gt; gives no items.
        /// </summary>
        [XmlArrayItem("Actor")]
        public ActorType[] Actors { get; set; }

        [XmlArrayItem("Credit")]
        public CrewMemberType[] Credits { get; set; }
    }

    public class ReviewType
    {
        [XmlAttribute]
        public String Film { get; set; }

        [XmlAttribute]
        public String Video { get; set; }

        [XmlAttribute]
        public String Audio { get; set; }

        [XmlAttribute]
        public String Extras { get; set; }
    }

    /// <summary>
    /// The attributes that an &lt;Actor&gt; and a &lt;Credit&gt; share.
    /// </summary>
    public class PersonType
    {
        [XmlAttribute]
        public String FirstName { get; set; }

        [XmlAttribute]
        public String MiddleName { get; set; }

        [XmlAttribute]
        public String LastName { get; set; }

        [XmlAttribute]
        public String BirthYear { get; set; }

        [XmlAttribute]
        public String CreditedAs { get; set; }
    }

    /// <summary>
    /// The inherited PersonType attributes are read from the same &lt;Actor&gt; element as Role,
    /// Voice and Uncredited.
    /// </summary>
    public class ActorType : PersonType
    {
        [XmlAttribute]
        public String Role { get; set; }

        [XmlAttribute]
        public String Voice { get; set; }

        [XmlAttribute]
        public String Uncredited { get; set; }
    }

    /// <summary>
    /// Read from the &lt;Credit&gt; items inside &lt;Credits&gt;, together with the inherited name
    /// attributes.
    /// </summary>
    public class CrewMemberType : PersonType
    {
        [XmlAttribute]
        public String CreditType { get; set; }

        [XmlAttribute]
        public String CreditSubtype { get; set; }
    }
}
