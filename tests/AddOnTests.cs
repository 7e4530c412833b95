/*
 * Checks that the browser add-on folder copied beside the tests matches the desktop side. Its
 * manifest key must yield the origin the host allows, and every native-messaging call in its
 * script must name the host that the registration manifest declares.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using SystemsDesktopPets;
using Xunit;

public class AddOnTests
{
  static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Browser Tab Mischief");

  // The browser derives the add-on's ID from its key: SHA-256, first 32 hex digits, 0-f as a-p.
  [Fact]
  public void KeyGivesTheAllowedOrigin()
  {
    var manifest = (IDictionary)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Folder, "manifest.json")));
    byte[] hash = SHA256.Create().ComputeHash(Convert.FromBase64String((string)manifest["key"]));
    // Each of the first 16 hash bytes gives two letters, high nibble first and then low. For
    // example, byte 0x3F becomes 'd' and then 'p'.
    string id = new string(hash.Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());
    Assert.Equal(TabExtensionIdentity.Origin, "chrome-extension://" + id + "/");
  }

  [Fact]
  public void AddOnCallsTheRegisteredHost()
  {
    var host = ((IDictionary)new JavaScriptSerializer().DeserializeObject(BrowserTabHost.Manifest("DesktopPets.exe")))["name"];
    var called = Regex.Matches(File.ReadAllText(Path.Combine(Folder, "background.js")), "sendNativeMessage\\(\"([^\"]+)\"");
    Assert.NotEmpty(called);
    Assert.All(called.Cast<Match>(), m => Assert.Equal(host, m.Groups[1].Value));
  }
}
