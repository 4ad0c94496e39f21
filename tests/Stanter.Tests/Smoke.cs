extern alias installer;
using Xunit;
public class Smoke { [Fact] public void Quote() { Assert.Equal("\"a b\"", installer::Setup.Quote("a b")); } }
