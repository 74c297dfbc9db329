/*
 * Reads driver facts from the driver's assembly: its version as text, or an empty string when it
 * has none.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		public static String driverVersion(Assembly assembly)
		{
			Version version = assembly == null ? null : assembly.GetName().Version;
			return version == null ? String.Empty : version.ToString();
		}
	}
}
