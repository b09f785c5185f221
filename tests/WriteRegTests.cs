/*
 * Runs WriteReg.exe against a per-test folder of registry values. It checks that ProductName is
 * written under the Transformation key only when /T comes before /L with a known product, that an
 * existing value is kept, and that nothing is written otherwise.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class WriteRegTests
    {
        static readonly string WriteReg = Path.Combine(Mono.Bin, "WriteReg.exe");
        const string Key = @"SOFTWARE\Galtarix\Transformation";

        /// <summary>
        /// Each test calls this for its own folder holding the key, so values written by one test
        /// cannot reach another.
        /// </summary>
        static string Registry()
        {
            string registry = Mono.TempFolder();
            Mono.SetValues(registry, Key);
            return registry;
        }

        [Fact]
        public void WritesTheProductValueWhenAbsent()
        {
            string registry = Registry();
            Mono.Run(WriteReg, @"/T Galtarix\Transformation /L KTM", registry, registry);
            Assert.Equal("Galtarix Transformation Modules", Mono.GetValue(registry, Key, "ProductName"));
        }

        [Fact]
        public void KeepsAnExistingValue()
        {
            string registry = Registry();
            // A value set before the run must survive it unchanged.
            Mono.SetValues(registry, Key, "ProductName", "Other");
            Mono.Run(WriteReg, @"/T Galtarix\Transformation /L KTM", registry, registry);
            Assert.Equal("Other", Mono.GetValue(registry, Key, "ProductName"));
        }

        /// <summary>
        /// Cases cover an unknown product, /L placed before /T, and a trailing extra argument; each
        /// must leave ProductName absent.
        /// </summary>
        [Theory]
        [InlineData(@"/T Galtarix\Transformation /L Unknown")]
        [InlineData(@"/L KTM /T Galtarix\Transformation")]
        [InlineData(@"/T Galtarix\Transformation /L KTM extra")]
        public void WritesNothingForAnUnknownProductOrWrongArguments(string arguments)
        {
            string registry = Registry();
            Mono.Run(WriteReg, arguments, registry, registry);
            Assert.Null(Mono.GetValue(registry, Key, "ProductName"));
        }
    }
}
