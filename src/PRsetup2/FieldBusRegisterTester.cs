/*
 * Describes one fieldbus register for a test view: the register data plus how its value is
 * displayed. It is built from a RegisterData, a FieldBusRegister, or a pipe-separated settings
 * line. GetSettingString writes that line in the same field order, so a saved register can be
 * reloaded through the string constructor. The static helpers convert show modes and value types
 * between enum values, integers, member names and display names, and fall back to DECIMAL or
 * UINT16 on input they do not recognise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PressRight;
using System.Windows.Forms;

namespace PRsetup2
{
	/// <summary>
	/// Pairs a show mode's display name with its integer value, as in the entries ListaViews
	/// returns.
	/// </summary>
	public class FieldBusRegisterShowMode
	{
		public string Name { get; private set; }
		public int Value { get; private set; }

		public FieldBusRegisterShowMode( string name, FieldBusRegisterTester.showMode value )
		{
			Name = name;
			Value = (int)value;
		}
	}

	public class FieldBusRegisterTester
	{
		public enum showMode
		{
			DECIMAL,
			HEXADECIMAL,
			BINARY,
			TEXT
		}

		public enum valueType
		{
			UINT16,
			INT16,
			UINT32,
			INT32,
			TEXT
		}

		public ushort valueUInt16 { get; set; }
		public uint valueUInt32 { get; set; }
		public short valueInt16 { get; set; }
		public int valueInt32 { get; set; }
		public string valueText { get; set; }
		public string name { get; set; }
		public string descr { get; set; }
		public valueType type { get; set; }
		public bool readable { get; set; }
		public int stringLenght { get; set; }
		public showMode viewMode { get; set; }
		public RegisterData baseInfo { get; set; }

		public FieldBusRegisterTester( RegisterData register, showMode viewMode )
		{
			baseInfo = register;
			this.viewMode = viewMode;
		}

		public FieldBusRegisterTester( FieldBusRegister register, showMode viewMode )
		{
			baseInfo = new RegisterData( register );
			this.viewMode = viewMode;
		}

		/// <summary>
		/// Expects "address|name|description|size|access|valueType[|showMode]", the layout
		/// GetSettingString produces; fewer than six fields throws.
		/// </summary>
		public FieldBusRegisterTester( string info )
		{
			string[] splitted = info.Split( '|' );
			if( splitted.Length < 6 )
				throw new InvalidOperationException( info + " non è codificato correttamente." );
			ushort address;
			if ( UInt16.TryParse( splitted[ 0 ], out address ) )
			{
				string registerName = splitted[ 1 ];
				string description = splitted[ 2 ];
				int size;
				// A size that is not an integer becomes 1 instead of failing.
				if ( !Int32.TryParse( splitted[ 3 ], out size ) )
					size = 1;
				FieldBusRegisterInfo.RegAccess regAccess = FieldBusRegisterInfo.GetAccessMode( splitted[ 4 ] );
				FieldBusRegisterInfo.ValType valType = FieldBusRegisterInfo.GetValueType( splitted[ 5 ] );
				// A line with only six fields gets DECIMAL.
				var showType = splitted.Length > 6 ? GetShowMode( splitted[ 6 ] ) : showMode.DECIMAL;

				// Registers read this way are always created with the NORMAL fieldbus type.
				FieldBusRegisterInfo fbRegInfo = new FieldBusRegisterInfo( registerName, description, size, valType, regAccess, FieldBusRegisterInfo.FieldbusType.NORMAL );
				FieldBusRegister reg = new FieldBusRegister( address, fbRegInfo );
				baseInfo = new RegisterData( reg );
				viewMode = showType;
			}
			else
			{
				throw new InvalidOperationException( "L'indirizzo in " + info + " non è corretto." );
			}
		}

		/// <summary>
		/// Integers with no matching member, such as 7 or -1, give DECIMAL.
		/// </summary>
		public static showMode ParseShowMode( int type )
		{
			try
			{
				return Enum.IsDefined( typeof( showMode ), type ) ? (showMode)type : showMode.DECIMAL;
			}
			catch ( Exception )
			{
				return showMode.DECIMAL;
			}
		}

		public static List<FieldBusRegisterShowMode> ListaViews()
		{
			return new List<FieldBusRegisterShowMode>()
			{
				new FieldBusRegisterShowMode("Decimal", showMode.DECIMAL ),
				new FieldBusRegisterShowMode("Hexadecimal", showMode.HEXADECIMAL ),
				new FieldBusRegisterShowMode("Binary", showMode.BINARY ),
				new FieldBusRegisterShowMode("Text", showMode.TEXT )
			};
		}

		/// <summary>
		/// The cast is unchecked, so an out-of-range value such as 9 reaches the default branch and
		/// returns "&lt;error&gt;".
		/// </summary>
		public static string ShowModeName( int mode )
		{
			return ShowModeName( (showMode)mode );
		}

		public static string ShowModeName( showMode mode )
		{
			switch ( mode )
			{
				case showMode.DECIMAL:
					return "Decimal";
				case showMode.HEXADECIMAL:
					return "Hexadecimal";
				case showMode.BINARY:
					return "Binary";
				case showMode.TEXT:
					return "Text";
				default:
					return "<error>";
			}
		}

		/// <summary>
		/// Compares against display names such as "Hexadecimal", not member names, and is
		/// case-sensitive; no match, including null, gives DECIMAL.
		/// </summary>
		public static showMode GetShowModeFromName(string name )
		{
			foreach( showMode mode in Enum.GetValues(typeof(showMode)) )
			{
				if ( name == ShowModeName( mode ) )
					return mode;
			}
			return showMode.DECIMAL;
		}

		/// <summary>
		/// Reads enum member names such as "HEXADECIMAL", the form GetSettingString writes, not
		/// display names. Enum.TryParse also accepts numeric strings. A failed parse, or a number
		/// that names no mode, gives DECIMAL.
		/// </summary>
		public static showMode GetShowMode( string name )
		{
			showMode type;
			if ( Enum.TryParse( name, out type ) && Enum.IsDefined( typeof( showMode ), type ) )
			{
				return type;
			} else
			{
				return showMode.DECIMAL;
			}
		}

		/// <summary>
		/// Unrecognised text gives UINT16. Enum.TryParse also accepts numeric strings, and they are
		/// not checked against the defined members here.
		/// </summary>
		public static valueType GetType( string type )
		{
			valueType type2;
			if ( Enum.TryParse( type, out type2 ) )
			{
				return type2;
			}
			else
			{
				return valueType.UINT16;
			}
		}

		/// <summary>
		/// Same parsing and UINT16 fallback as GetType.
		/// </summary>
		public static valueType GetType2( string type )
		{
			valueType type2;
			if( Enum.TryParse( type, out type2 ) )
			{
				return type2;
			}
			else
			{
				return valueType.UINT16;
			}
		}

		/// <summary>
		/// Produces seven pipe-separated fields, with access mode, value type and show mode written
		/// by enum member name. For example, a HEXADECIMAL view ends in "|HEXADECIMAL", which
		/// GetShowMode reads back.
		/// </summary>
		public string GetSettingString()
		{
			var reg = baseInfo.register;
			var regInfo = reg.Info;
			var address = reg.Address;
			string registerName = regInfo.Name;
			string description = regInfo.Description;
			int size = regInfo.Size;
			string regAccess = Enum.GetName( typeof( FieldBusRegisterInfo.RegAccess ), regInfo.AccessMode );
			string valType = Enum.GetName( typeof( FieldBusRegisterInfo.ValType ), regInfo.ValueType );
			var showType = Enum.GetName(typeof(showMode), viewMode );
			return string.Join("|",
				address.ToString(),
				registerName,
				description,
				size.ToString(),
				regAccess,
				valType, showType
				);
		}
	}
}
