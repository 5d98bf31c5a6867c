using Xunit;
namespace DesktopFir.Tests {
public class Smoke { [Fact] public void Runs() { Assert.True(true); } }
}
