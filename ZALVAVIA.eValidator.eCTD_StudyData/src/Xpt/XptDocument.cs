using System;
using System.Collections.Generic;

namespace ZALVAVIA.eValidator.Xpt
{
    /// <summary>
    /// Result of XptReader.ReadDocument; Observations stays empty when an observation handler is
    /// supplied.
    /// </summary>
    public class XptDocument
    {
        /// <summary>
        /// SAS version in which portable file was created.
        /// </summary>
        public string SasVersion { get; set; }

        /// <summary>
        /// Operating system on which portable file was created. 
        /// </summary>
        public string OperatingSystem { get; set; }

        /// <summary>
        /// Date and time portable file was created.
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Date and time of last modification to the portable file.
        /// </summary>
        public DateTime ModificationDate { get; set; }

        /// <summary>
        /// Indicates file type, who created it and how. Value 'SASDATA' is preferred.
        /// </summary>
        public bool IsDataSetCreated { get; set; }

        /// <summary>
        /// SAS data set name.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// Descriptive label for the SAS data set.
        /// </summary>
        public string DataSetLabel { get; set; }

        /// <summary>
        /// Type adds value in the SAS System. (For example, 'PROCESS' if the data is being used to pass data between procedures.)
        /// </summary>
        public string DataSetType { get; set; }


        /// <summary>
        /// List containing NAMESTR records and index.
        /// </summary>
        public List<XptNameStr> NameStrs { get; set; }

        /// <summary>
        /// List of records from OBS section.
        /// </summary>
        public List<XptObservation> Observations { get; set; }
    }
}
