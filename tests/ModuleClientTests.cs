/*
 * ModuleClient on a machine without the licensing library: Initialize is refused, and every later
 * call fails because no module was created.
 */
using System;
using System.IO;
using Xunit;

namespace NativeBridge.Tests
{
	public class ModuleClientTests
	{
		[Fact]
		public void InitializeIsRefusedWithoutTheLicensingLibrary()
		{
			ModuleClient client = new ModuleClient();
			
			// The expected exception depends on process bitness: a 64-bit process must see
			// TypeLoadException, any other a FileNotFoundException, and Assert.Throws demands that
			// exact type, not a subclass.
			Assert.Throws(Environment.Is64BitProcess ? typeof(TypeLoadException) : typeof(FileNotFoundException),
				() => client.Initialize("MyApp", 3));
		}

		[Fact]
		public void CallsAfterARefusedInitializeThrowNullReference()
		{
			ModuleClient client = new ModuleClient();
			// ThrowsAny accepts any exception type, so this setup step passes in both 32-bit and
			// 64-bit processes.
			Assert.ThrowsAny<Exception>(() => client.Initialize("MyApp", 3));
			
			Assert.Throws<NullReferenceException>(() => client.GetLicenseText());
			Assert.Throws<NullReferenceException>(() => client.GetValue());
			Assert.Throws<NullReferenceException>(() => client.GetLimit());
			Assert.Throws<NullReferenceException>(() => client.QueryKeyE("ABC"));
			Assert.Throws<NullReferenceException>(() => client.QueryKeyG("ABC"));
			Assert.Throws<NullReferenceException>(() => client.QueryKeyD("ABC"));
			// Release is checked too, so even cleanup is expected to fail after a refused start.
			Assert.Throws<NullReferenceException>(() => client.Release());
		}
	}
}
