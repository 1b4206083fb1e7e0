/*
 * Holds four static string-to-int tables; none is created here, so each starts null.
 */
using System.Collections.Generic;
using System.Windows.Forms;

internal class SwitchLookupTables {
	internal static Dictionary<string, int> LookupTable1;
	internal static Dictionary<string, int> LookupTable2;
	internal static Dictionary<string, int> LookupTable3;
	internal static Dictionary<string, int> LookupTable4;
}
