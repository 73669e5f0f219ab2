using System;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace Utilities.MacOS
{
	/// <summary>
	/// Marshals Foundation objects to and from their native handles.
	/// </summary>
	internal class IdMarshaler<T> : ICustomMarshaler where T : NSObject
	{
		private static readonly IdMarshaler<T> _instance = new IdMarshaler<T>();

		public static ICustomMarshaler GetInstance(string pCookie)
		{
			return _instance;
		}

		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			return Runtime.GetNSObject<T>(pNativeData);
		}

		public IntPtr MarshalManagedToNative(object pManagedObject)
		{
			return pManagedObject == null ? IntPtr.Zero : ((NSObject)pManagedObject).Handle;
		}

		/// <summary>
		/// The handles stay with their objects.
		/// </summary>
		public void CleanUpNativeData(IntPtr pNativeData)
		{
		}

		public void CleanUpManagedData(object pManagedObject)
		{
		}

		public int GetNativeDataSize()
		{
			return IntPtr.Size;
		}
	}
}
