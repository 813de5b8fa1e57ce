/*
 * Tests the most-recently-used file list against a temporary folder that stands in for the appdata
 * environment variable. The constructor sets the variable and Dispose restores it, so settings are
 * saved and reloaded in isolation.
 */
using System;
using System.IO;
using Xunit;

namespace Welralix.Cayra.Tests
{
	public class SettingsTests : IDisposable
	{
		private readonly string appData = Path.Combine(Path.GetTempPath(), "cayra-test-" + Guid.NewGuid().ToString("N"));
		private readonly string oldAppData = Environment.GetEnvironmentVariable("appdata");

		public SettingsTests()
		{
			Directory.CreateDirectory(appData);
			Environment.SetEnvironmentVariable("appdata", appData);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("appdata", oldAppData);
			Directory.Delete(appData, true);
		}

		private string NewFile(int number)
		{
			string path = Path.Combine(appData, "map" + number + ".cayra");
			File.WriteAllText(path, string.Empty);
			return path;
		}

		[Fact]
		public void RecentFilesAreOrderedTrimmedSavedAndReloaded()
		{
			CayraSettings settings = new CayraSettings();
			settings.Reload();
			string[] files = new string[12];
			for (int i = 0; i < 12; i++)
			{
				files[i] = NewFile(i);
				settings.AddMRUFileUrl(files[i]);
			}
			Assert.Equal(10, settings.MRUList.Count);
			Assert.Equal(files[11], settings.MRUList[0]);
			Assert.DoesNotContain(files[1], settings.MRUList);

			settings.AddMRUFileUrl(files[5]);
			Assert.Equal(files[5], settings.MRUList[0]);
			Assert.Equal(10, settings.MRUList.Count);

			File.Delete(files[11]);
			CayraSettings reloaded = new CayraSettings();
			reloaded.Reload();
			Assert.Equal(9, reloaded.MRUList.Count);
			Assert.Equal(files[5], reloaded.MRUList[0]);
			Assert.DoesNotContain(files[11], reloaded.MRUList);
		}
	}
}
