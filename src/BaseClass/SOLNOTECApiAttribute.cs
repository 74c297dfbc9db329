/*
 * Marks a class with the name it is known by in the driver's API.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	[AttributeUsage(AttributeTargets.Class)]
	public class SOLNOTECApiAttribute : Attribute
	{
		public SOLNOTECApiAttribute(String name)
		{
			Name = name;
		}

		public String Name { get; private set; }
	}
}
