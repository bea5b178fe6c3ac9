// Stand-in for the DORRINEX accounting system's RConnect interface, which can't be had here:
// only the members that BuImporter calls.
using System;
using System.Collections.Generic;

namespace RConnect.Definitions
{
    /// <summary>
    /// An opened company library of the accounting system.
    /// </summary>
    public interface IBOLibrary
    {
        /// <summary>
        /// Holds the library for the caller until the result is disposed.
        /// </summary>
        IDisposable Lock();
        bool IsOpen();
        void Close();
    }

    /// <summary>
    /// Names the database that a library is opened from. The stand-in opens no database, so
    /// nothing is kept.
    /// </summary>
    public class DatabaseInformation
    {
        public DatabaseInformation(string logicalPath, string name)
        {
        }
    }
}

namespace RConnect.Definitions.Fibu
{
    /// <summary>
    /// Imports a booking file into one client.
    /// </summary>
    public interface IBuchungsImport
    {
        bool AnhaengenAnDefaultStapelname { get; set; }
        bool ASCIIFormat { get; set; }
        string ConfigDatei { get; set; }
        DateTime DefaultBuchungsdatum { get; set; }
        string DefaultStapelname { get; set; }
        bool ExclusiveIfPossible { get; set; }
        bool Mandantenwechsel { get; set; }
        bool NurNeueKonten { get; set; }
        bool SichernUndLoeschen { get; set; }
        string SicherungsPfad { get; set; }
        bool SofortAktualisieren { get; set; }
        string Treibername { get; set; }
        string Variante { get; set; }
        bool BeiFehlernAbbrechenDefault { get; set; }
        bool BeiAktualisierungsfehlerAbbrechenDefault { get; set; }
        bool BeiTreiberfehlerAbbrechenDefault { get; set; }
        bool WarnungenUnterdrueckenDefault { get; set; }

        /// <summary>
        /// The zero-based index of the line that stopped the import, or -1.
        /// </summary>
        int AbbruchPosition { get; }

        /// <summary>
        /// One message for each line imported, and one for the line that stopped the import.
        /// </summary>
        IEnumerable<string> Fehlermeldungen { get; }

        /// <summary>
        /// Returns 0 when every line was imported, else an error code.
        /// </summary>
        int StartImport(int mandantNr, string fileName);
    }
}
