/*
 * Holds two settable web-configuration values behind public properties, a flag that starts true
 * and a string that starts empty, on a class marked with the webConfigurable attribute.
 */
using System;

using System.Runtime.CompilerServices;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.BaseClass.EntityModel
{
	//******************************************************************
	[SOLNOTECApi( "webConfigurable" )]
	public class SOLNOTECWebConfigurable
	{
		/// <summary>
		/// Until a caller sets them, the properties return true and an empty string.
		/// </summary>
		private bool _hasUrl = true;
		private String _url = String.Empty;

		//------------------------------------------------------
		#region properties
		//------------------------------------------------------
		public bool hasUrl
		{
			get { return _hasUrl; }
			set { _hasUrl = value; }
		}

		public string url
		{
			get { return _url; }
			set { _url = value; }
		}
		#endregion

		//------------------------------------------------------
		#region constructor
		//------------------------------------------------------
		public SOLNOTECWebConfigurable() { }
		#endregion

		//------------------------------------------------------
	}
}
