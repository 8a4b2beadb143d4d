/*
 * Declares enumerations of physical quantities and measurement units, and maps each unit to the
 * short symbol used when showing values.
 */
namespace BeldeBex {
	/// <summary>
	/// funzioni
	/// </summary>
	public static class Fundamental {
		public enum Quantity { text, number, force, length, time, speed, acceleration, value, data, hour, derivative, torque, angle, pressure };
		/// <summary>
		/// Members take consecutive values from 0 (none) to 33 (percentuale), so reordering or
		/// inserting members changes the integer behind every later unit.
		/// </summary>
		public enum Unit { none, Newton, decaNewton, chiloNewton, libbre, meters, millimeters, micrometers, inch, celsius, fahrenheit, bar, seconds, watt, volt, millivolt, ampere, microampere, milliampere, ohm, once, chilogrammi, tonns, yd, feet, liters, gal, metrisec, inchesPerSecond, pa, cv, gradi, rad, percentuale };

		/// <summary>
		/// The switch has one case for each of the 34 Unit members. Only an integer cast outside
		/// that range, such as (Unit)99, reaches the default.
		/// </summary>
		public static string StringUnit(Unit unit) {
			switch (unit) {
				// No unit gives an empty symbol, so a value can be shown without a suffix.
				case Unit.none: return "";
				case Unit.Newton: return "N";
				case Unit.decaNewton: return "daN";
				case Unit.chiloNewton: return "kN";
				case Unit.libbre: return "lb";
				case Unit.meters: return "m";
				case Unit.millimeters: return "mm";
				case Unit.micrometers: return "µm";
				case Unit.inch: return "in";
				case Unit.celsius: return "°C";
				case Unit.fahrenheit: return "°F";
				case Unit.bar: return "Bar";
				case Unit.seconds: return "sec";
				case Unit.watt: return "W";
				case Unit.volt: return "V";
				case Unit.millivolt: return "mV";
				case Unit.ampere: return "A";
				case Unit.microampere: return "µA";
				case Unit.milliampere: return "mA";
				case Unit.ohm: return "ohm";
				case Unit.once: return "Oz";
				case Unit.chilogrammi: return "kg";
				case Unit.tonns: return "t";
				case Unit.yd: return "Yd";
				case Unit.feet: return "ft";
				case Unit.liters: return "l";
				case Unit.gal: return "gal";
				case Unit.metrisec: return "m/s";
				case Unit.inchesPerSecond: return "ips";
				case Unit.pa: return "Pa";
				case Unit.cv: return "CV";
				case Unit.gradi: return "°";
				case Unit.rad: return "rad";
				case Unit.percentuale: return "%";
				// A dot instead of an exception keeps display code running when the unit value is
				// not recognised.
				default: return ".";
			}
		}
	}
}
