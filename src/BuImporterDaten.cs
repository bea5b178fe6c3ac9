using System;
using System.IO;
using System.Xml.Serialization;

namespace Dorrinex.InteropContainer.ReWe
{
    /// <summary>
    /// The settings of one BuImporter run, read from an XML file whose root element is
    /// "BuImporterDaten" and which has one element for each property, named like it.
    /// </summary>
    public class BuImporterDaten
    {
        #region properties

        public string ImportPfad { get; set; }
        public string ImportDateiPattern { get; set; }
        public string ImportLogPfad { get; set; }
        public string ConfigDatei { get; set; }
        public string ImportVariante { get; set; }
        public string TreiberName { get; set; }
        public string StapelNameDefault { get; set; }
        public string SicherungsPfad { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseLogicalPath { get; set; }
        public string BBSUser { get; set; }
        public string BBSPassword { get; set; }
        public string EMailBeiFehlern { get; set; }
        public string SMTPHost { get; set; }
        public string SMTPUser { get; set; }
        public string SMTPPassword { get; set; }
        public int MandantNr { get; set; }
        public int SMTPPort { get; set; }
        public int LockTimeoutInHours { get; set; }
        public bool ImportDateienSichern { get; set; }
        public bool AnhaengenAnStapelNameDefault { get; set; }
        public bool ASCIIZeichensatz { get; set; }
        public bool ExklusivAusfuehren { get; set; }
        public bool KeinMandantenwechsel { get; set; }
        public bool NurNeueKonten { get; set; }
        public bool SofortAktualisieren { get; set; }
        public bool WarnungenUnterdrueckenDefault { get; set; }

        /// <summary>
        /// Never null: a config without it keeps month and year 0.
        /// </summary>
        public ImportPeriode ImportPeriode { get; set; } = new ImportPeriode();

        #endregion properties

        /// <summary>
        /// Returns false and leaves <paramref name="daten"/> as it is when the file is missing or
        /// can't be read.
        /// </summary>
        public static bool LoadData(string fileName, ref BuImporterDaten daten)
        {
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    daten = (BuImporterDaten)new XmlSerializer(typeof(BuImporterDaten)).Deserialize(stream);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The month and year whose first day is the default booking date.
    /// </summary>
    public class ImportPeriode
    {
        public int Monat { get; set; }
        public int Jahr { get; set; }
    }
}
