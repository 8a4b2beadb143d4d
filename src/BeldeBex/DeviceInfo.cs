/*
 * Keeps a map from device identifiers to descriptions in a text file under the common application
 * data folder. The file is loaded once in the constructor and rewritten in full after each add.
 * Each line has the form "key" = "value", and a later line with the same key replaces an earlier
 * one.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace BeldeBex {
	public class DeviceInfo {
		private Dictionary<string, string> dispositivi;

		// Percorso completo di default
		private static readonly string FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanvotro");
		private static readonly string FilePath = Path.Combine(FolderPath, "devices.txt");

		public DeviceInfo() {
			dispositivi = new Dictionary<string, string>();

			CaricaDati();
		}

		private void CaricaDati() {
			// When no file exists, the folder and an empty file are created, so the map starts
			// empty.
			if (!File.Exists(FilePath)) {
				Directory.CreateDirectory(FolderPath);
				File.Create(FilePath).Close();
			} else {
				foreach (var riga in File.ReadAllLines(FilePath)) {
					// The split happens only at the first " = ", so a value may itself contain " =
					// ". Lines without that separator are skipped.
					var parti = riga.Split(new[] { " = " }, 2, StringSplitOptions.None);
					if (parti.Length == 2) {
						// Whitespace is trimmed first, then the surrounding quotes, so quoted keys
						// with padding outside the quotes still match.
						var chiave = parti[0].Trim().Trim('"');
						var valore = parti[1].Trim().Trim('"');

						dispositivi[chiave] = valore;
					}
				}
			}
		}

		private void SalvaDati() {
			Directory.CreateDirectory(FolderPath);
			using (var sw = new StreamWriter(FilePath, false))
				foreach (var kv in dispositivi)
					sw.WriteLine("\"" + kv.Key + "\" = \"" + kv.Value + "\"");
		}

		public void AggiungiDevice(string identificativo, string descrizione) {
			// An identifier that is empty after trimming is not stored, but the file is still
			// rewritten.
			identificativo = identificativo.Trim();
			if (!string.IsNullOrEmpty(identificativo))
				dispositivi[identificativo] = descrizione;
			SalvaDati();
		}

		public string InfoDevice(string identificativo) {
			// An unknown identifier yields an empty string rather than null.
			return dispositivi.TryGetValue(identificativo, out var info) ? info : "";
		}
	}
}
