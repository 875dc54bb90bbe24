/*
 * Checks that Log.Error records both an exception and a plain string in the shared temp log. A
 * fresh GUID marker keeps entries from earlier runs from satisfying the assertions.
 */
using System;
using System.IO;
using Xunit;

namespace VetSkyInstaller.Tests
{
    public class LogTests
    {
        [Fact]
        public void Error_AppendsExceptionAndMessageToTempLog()
        {
            var marker = Guid.NewGuid().ToString();

            VetLogger.Log.Error(new InvalidOperationException("Ausnahme " + marker));
            VetLogger.Log.Error("Meldung " + marker);

            var text = File.ReadAllText(Path.Combine(Path.GetTempPath(), "VetLogger.log"));
            // An exception appears as its full type name, a colon and its message.
            Assert.Contains("ERROR System.InvalidOperationException: Ausnahme " + marker, text);
            Assert.Contains("ERROR Meldung " + marker, text);
        }
    }
}
