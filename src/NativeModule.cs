/*
 * Loads a native licensing library from the common program files folder, runs its start-up export
 * with a key and an application id, and maps the returned table of native functions into managed
 * delegates. ModuleClient is the public entry point: Initialize creates a NativeModule, and later
 * calls pass straight through to the table's delegates until Release frees the library.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace NativeBridge
{
	internal class NativeModule : System.IDisposable
	{
		/// <summary>
		/// Set once by the static constructor to the library's full path. Every instance loads from
		/// this path.
		/// </summary>
		private static string mclPath = "";
		
		private IntPtr dllHandle = IntPtr.Zero;
		/// <summary>
		/// Filled in by the constructor from native memory. Every query method calls through its
		/// delegates, so those methods need a construction that succeeded.
		/// </summary>
		private ExportTable table = null;

		/// <summary>
		/// Declared to return the delegate type, so the marshaller wraps the export's address as an
		/// InitializeDelegate directly.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
		private static extern InitializeDelegate GetProcAddress(IntPtr handle, string functionName);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr LoadLibrary(string path);

		[DllImport("kernel32.dll")]
		private static extern int FreeLibrary(IntPtr handle);
		
		/// <summary>
		/// Explicit layout mirrors the native table: an int at offset 0, then entries 4 bytes
		/// apart, which PtrToStructure turns into delegates.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private class ExportTable
		{
			private const int offsetMultiplier = 1;
			[FieldOffset(0*offsetMultiplier)]
			public int LicenseId = 0;
			[FieldOffset(1*4*offsetMultiplier)]
			public IntQueryDelegate GetIntValue = null;
			[FieldOffset(2*4*offsetMultiplier)]
			public ReadStringDelegate ReadString = null;
			[FieldOffset(3*4*offsetMultiplier)]
			public IntQueryDelegate ConvertInt = null;
			[FieldOffset(4*4*offsetMultiplier)]
			public StringQueryDelegate QueryStringE = null;
			[FieldOffset(5*4*offsetMultiplier)]
			public int Reserved = 0;
			[FieldOffset(6*4*offsetMultiplier)]
			public StringQueryDelegate QueryStringG = null;
			[FieldOffset(7*4*offsetMultiplier)]
			public StringQueryDelegate QueryStringD = null;
		}

		private delegate int InitializeDelegate(int key, string appID);
		private delegate int IntQueryDelegate(int number);
		private delegate void ReadStringDelegate(StringBuilder buffer);
		private delegate int StringQueryDelegate(string key);
		
		static NativeModule()
		{
			// The library's relative file name is built one character at a time, then joined to
			// the common program files folder.
			string s = "";

			s += 'F';
			s += 'a';
			s += 'b';
			s += 'r';
			s += 'i';
			s += 'k';
			s += 'a';
			s += 'm';
			s += '\\';
			s += 'm';
			s += 'c';
			s += 'l';
			s += '.';
			s += 'd';
			s += 'l';
			s += 'l';
			
			mclPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
			mclPath = Path.Combine(mclPath, s);
		}
		
		internal NativeModule(string appID)
		{
			try
			{
				string s;
				
				// The export name is built by taking each string's characters in swapped order and
				// lowering each character code by one.
				string s1 = "pE";
				string s2 = "pX";
				string s3 = "ls";
				
				s  = "";
				s += (Char)(s1[1] - 1);
				s += (Char)(s1[0] - 1);
				s += (Char)(s2[1] - 1);
				s += (Char)(s2[0] - 1);
				s += (Char)(s3[1] - 1);
				s += (Char)(s3[0] - 1);
				
				dllHandle = LoadLibrary(mclPath);
				
				InitializeDelegate d = GetProcAddress(dllHandle, s);
				
				// A fixed seed gives the same key on every run. The native call's result is XORed
				// with that key to get the address of the export table.
				Random r = new Random(2008);
				int key = r.Next();
				
				int rs = d(key, appID);
                rs ^= key;
                
				table = new ExportTable();
				Marshal.PtrToStructure(new IntPtr(rs), table);
			}
			catch
			{
				// Any failure, whether loading the library, finding the export or reading the
				// table, clears the handle and surfaces as FileNotFoundException.
				dllHandle = IntPtr.Zero;
				
				throw new FileNotFoundException();
			}
		}
		
		/// <summary>
		/// Frees the library at most once, because the handle is cleared afterwards and later calls
		/// do nothing.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (dllHandle != IntPtr.Zero)
					FreeLibrary(dllHandle);
			}
			catch
			{
			}
			
			dllHandle = IntPtr.Zero;
		}

		internal string GetLicenseText()
		{
			StringBuilder s = new StringBuilder(17);
			table.ReadString(s);
			return s.ToString();
		}

		internal int QueryValue(int number)
		{
			return table.GetIntValue(number);
		}

		internal int QueryLimit(int number)
		{
			return table.ConvertInt(number);
		}

		internal int QueryKeyE(string key)
		{
			return table.QueryStringE(key);
		}

		internal int QueryKeyG(string key)
		{
			return table.QueryStringG(key);
		}

		internal int QueryKeyD(string key)
		{
			return table.QueryStringD(key);
		}
	}
	
	/// <summary>
	/// Initialize must run before any other method, since each one uses the module it creates and
	/// fails with NullReferenceException otherwise.
	/// </summary>
	public class ModuleClient
	{
		private NativeModule module = null;
		/// <summary>
		/// The number given to Initialize, passed to both the value query and the limit query.
		/// </summary>
		private int number = 0;
		
		public void Initialize(string a, int e)
		{
			module = new NativeModule(a);
			number = e;
		}

		public void Release()
		{
			module.Dispose();
		}

		public string GetLicenseText()
		{
			return module.GetLicenseText();
		}

		public int GetValue()
		{
			return module.QueryValue(number);
		}
		
		public int GetLimit()
		{
			return module.QueryLimit(number);
		}

		public int QueryKeyE(string l)
		{
			return module.QueryKeyE(l);
		}

		public int QueryKeyG(string l)
		{
			return module.QueryKeyG(l);
		}

		public int QueryKeyD(string l)
		{
			return module.QueryKeyD(l);
		}
	}
}
