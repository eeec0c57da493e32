/*
 * XML model for a version tree: a VersionTree root holding repeated Update elements, each with
 * three version attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Connector.UI.Core
{
    [Serializable()]
    [XmlRoot("VersionTree")]

    public class VersionTree
    {
        /// <summary>
        /// The Update elements sit directly under the root, with no wrapping list element.
        /// </summary>
        [XmlElement("Update")]
        public List<Update> Update { get; set; }
    }

    [Serializable()]
    public class Update
    {
        [XmlAttribute()]
        public string CurrentVersion { get; set; }

        [XmlAttribute()]
        public string ActualVersion { get; set; }

        [XmlAttribute()]
        public string PreviousVersion { get; set; }
    }
}
