// Stand-in for the DORRINEX accounting system's RConnect interface, which can't be had here:
// only the members that BuImporter calls.
using RConnect.Definitions.Fibu;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace rconnectfibu
{
    /// <summary>
    /// Checks each non-empty line of a booking file, "Belegdatum;Konto;Gegenkonto;Betrag;Buchungstext",
    /// and stops at the first bad one.
    /// </summary>
    public class Buchungsimport : IBuchungsImport, IDisposable
    {
        private static readonly CultureInfo German = new CultureInfo(@"de-DE");
        private readonly List<string> _fehlermeldungen = new List<string>();

        public bool AnhaengenAnDefaultStapelname { get; set; }
        public bool ASCIIFormat { get; set; }
        public string ConfigDatei { get; set; }
        public DateTime DefaultBuchungsdatum { get; set; }
        public string DefaultStapelname { get; set; }
        public bool ExclusiveIfPossible { get; set; }
        public bool Mandantenwechsel { get; set; }
        public bool NurNeueKonten { get; set; }
        public bool SichernUndLoeschen { get; set; }
        public string SicherungsPfad { get; set; }
        public bool SofortAktualisieren { get; set; }
        public string Treibername { get; set; }
        public string Variante { get; set; }
        public bool BeiFehlernAbbrechenDefault { get; set; }
        public bool BeiAktualisierungsfehlerAbbrechenDefault { get; set; }
        public bool BeiTreiberfehlerAbbrechenDefault { get; set; }
        public bool WarnungenUnterdrueckenDefault { get; set; }
        public int AbbruchPosition { get; private set; } = -1;
        public IEnumerable<string> Fehlermeldungen => _fehlermeldungen;

        public int StartImport(int mandantNr, string fileName)
        {
            _fehlermeldungen.Clear();
            AbbruchPosition = -1;
            var lines = File.ReadAllLines(fileName);
            for (var i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    string booking;
                    var reason = Book(lines[i].Split(';').Select(field => field.Trim()).ToArray(), out booking);
                    if (reason != null)
                    {
                        AbbruchPosition = i;
                        _fehlermeldungen.Add($@"FEHLER: Zeile {i + 1}: {reason}");
                        return 1;
                    }
                    _fehlermeldungen.Add($@"Zeile {i + 1}: {booking}");
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the reason why the line is bad, or null with the booking's message in
        /// <paramref name="booking"/>.
        /// </summary>
        private string Book(string[] fields, out string booking)
        {
            DateTime datum = DefaultBuchungsdatum;
            booking = null;
            decimal betrag;
            if (fields.Length != 5)
            {
                return $@"{fields.Length} statt 5 Felder.";
            }
            if (fields[0].Length == 0 ? datum == default(DateTime)
                : !DateTime.TryParseExact(fields[0], @"dd.MM.yyyy", German, DateTimeStyles.None, out datum))
            {
                return $@"Belegdatum ""{fields[0]}"" ungültig.";
            }
            if (!IsAccount(fields[1]) || !IsAccount(fields[2]))
            {
                return $@"Konto ""{fields[1]}"" oder Gegenkonto ""{fields[2]}"" ungültig.";
            }
            if (!decimal.TryParse(fields[3], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, German, out betrag))
            {
                return $@"Betrag ""{fields[3]}"" ungültig.";
            }
            booking = string.Format(German, @"{0:dd.MM.yyyy} {1} an {2} {3:0.00} gebucht.", datum, fields[1], fields[2], betrag);
            return null;
        }

        private static bool IsAccount(string field)
        {
            return field.Length > 0 && field.All(char.IsDigit);
        }

        public void Dispose()
        {
            // The file is read whole in StartImport, so nothing is held here.
        }
    }
}
