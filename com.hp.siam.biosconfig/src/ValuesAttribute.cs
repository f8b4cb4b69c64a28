/*
 * Declares an empty attribute that carries no data, so it serves only as a marker.
 */
using System;

namespace com.hp.siam.biosconfig
{
	#region ValuesAttribute
	
	/// <summary>
	/// Without AttributeUsage, it can be applied to any target, once per target.
	/// </summary>
	class ValuesAttribute : Attribute
	{ 
	}
	
	#endregion ValuesAttribute Class
}
