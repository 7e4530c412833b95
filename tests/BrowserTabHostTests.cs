/*
 * Feeds BrowserTabHost.Reply hand-built input frames and checks the registration manifest it
 * builds. Frame writes a declared length as a 4-byte little-endian int, followed by the raw UTF-8
 * body, so a test can state a length that differs from the body's real size.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using SystemsDesktopPets;
using Xunit;

public class BrowserTabHostTests
{
  static byte[] Frame(int size, string body)
  {
    var stream = new MemoryStream();
    var writer = new BinaryWriter(stream);
    writer.Write(size);
    writer.Write(Encoding.UTF8.GetBytes(body));
    return stream.ToArray();
  }

  // A ping with no desktop program to answer it, and each malformed frame, get one framed refusal.
  [Theory]
  [InlineData(15, "{\"path\":\"/ping\"}")]
  [InlineData(0, "")]
  [InlineData(4097, "{\"path\":\"/ping\"}")]
  [InlineData(40, "{\"path\":\"/ping\"}")]
  [InlineData(11, "{\"path\":1}")]
  public void ReplyRefusesOnce(int size, string body)
  {
    var output = new MemoryStream();
    BrowserTabHost.Reply(new MemoryStream(Frame(size, body)), output);
    output.Position = 0;
    var reader = new BinaryReader(output);
    // Reads one reply frame the same way: the length first, then that many bytes.
    Assert.Equal("{\"ok\":false}", Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
    // Ending exactly at the stream's end shows that Reply wrote that one frame and nothing more.
    Assert.Equal(output.Length, output.Position);
  }

  [Fact]
  public void ManifestAllowsOnlyTheAddOn()
  {
    var manifest = new JavaScriptSerializer().DeserializeObject(BrowserTabHost.Manifest(@"C:\Pets\DesktopPets.exe")) as IDictionary;
    Assert.Equal("com.systems.desktop_pets", manifest["name"]);
    Assert.Equal(@"C:\Pets\DesktopPets.exe", manifest["path"]);
    Assert.Equal("stdio", manifest["type"]);
    Assert.Equal(new object[] { TabExtensionIdentity.Origin }, manifest["allowed_origins"]);
  }
}
