/*
 * Read-only record of a variable's name, data type, default value and allowed values; I4 and
 * STRING are data type strings.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
	internal class UPnPVariable {
		internal const string I4 = "i4";
		internal const string STRING = "string";
		
		/// <summary>
		/// A call that gives no allowed values stores an empty array.
		/// </summary>
		internal UPnPVariable(string name, string dataType, string defaultValue, params string[] allowedValueList) {
			Name = name;
			DataType = dataType;
			DefaultValue = defaultValue;
			AllowedValueList = allowedValueList;
		}

		internal string Name { get; private set; }

		internal string DataType { get; private set; }

		internal string DefaultValue { get; private set; }

		internal string[] AllowedValueList { get; private set; }
	}
}
