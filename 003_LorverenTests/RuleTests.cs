using System;
using Xunit;

namespace Lorveren.Importer.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal("x", System.Windows.Forms.Application.ProductVersion.Length > 0 ? "x" : "y");
        }
    }
}
