/*
 * Connects a browser extension to the running desktop pets app. When a browser starts the process
 * as a native messaging host, Reply reads one length-prefixed JSON message from standard input and
 * takes its "path" string. Request forwards that path over a named pipe to TabBridge inside the
 * app. TabBridge's background loop serves one client per pipe, answers "/ping" or plays a matching
 * gesture through the supplied callback, and sends back one boolean before replacing the pipe.
 * Register writes the host manifest and points the Chrome and Edge registry entries at it.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32;

namespace SystemsDesktopPets
{
  internal sealed class TabBridge : IDisposable
  {
    private const string PipeName = "SYSTEMS.DesktopPets.TabGestures";
    /// <summary>
    /// Called with the gesture kind, x and y; its result counts only if it completes within 5.5
    /// seconds.
    /// </summary>
    private readonly Func<string, int, int, Task<bool>> animate;
    private volatile bool stopped;
    private NamedPipeServerStream server;
    private readonly object gate = new object();
    /// <summary>
    /// The pipe is created before Listen starts, so the loop always has a server to wait on.
    /// </summary>
    internal TabBridge(Func<string, int, int, Task<bool>> play)
    {
      animate = play;
      server = MakePipe();
      Task.Run(Listen);
    }

    private static NamedPipeServerStream MakePipe()
    {
      var access = new PipeSecurity();
      // Inherited rules are dropped and not copied, so only the two rules below apply: network
      // logons are denied and the current user is allowed.
      access.SetAccessRuleProtection(true, false);
      access.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
        PipeAccessRights.FullControl, AccessControlType.Deny));
      access.AddAccessRule(new PipeAccessRule(
        WindowsIdentity.GetCurrent().User,
        PipeAccessRights.FullControl, AccessControlType.Allow));
      // One instance is allowed, so a replacement server with this name is created only after the
      // previous one is disposed, which Listen does in its finally block.
      return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, access);
    }

    private void Listen()
    {
      while (!stopped) {
      try {
      NamedPipeServerStream pipe = server;
      pipe.WaitForConnection();
      using (BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true))
      using (BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true)) try {
        // Reading runs on its own task so that a client that connects but never sends is bounded
        // by the 1.3 second wait.
        Task<string> read = Task.Run(() => Read(reader));
        bool ok = false;
        if (read.Wait(1300)) {
          string path = read.Result;
          if (path == "/ping") ok = true;
          else {
            // "/gesture?x=-120&y=40&kind=move" calls animate("move", -120, 40); extra parameters,
            // another order or another kind leave ok false.
            Match gesture = Regex.Match(path, @"^/gesture\?x=(-?\d{1,5})&y=(-?\d{1,5})&kind=(move|close|carry)$");
            if (gesture.Success) {
              Task<bool> play = animate(gesture.Groups[3].Value, int.Parse(gesture.Groups[1].Value), int.Parse(gesture.Groups[2].Value));
              ok = play.Wait(5500) && play.Result;
            }
          }
        }
        // A boolean is written as a single byte, which the client reads with ReadBoolean.
        if (!stopped) { writer.Write(ok); writer.Flush(); }
      } catch {
      }
      } catch { } finally { try { server.Dispose(); } catch { } }
      // If a new pipe cannot be created, listening stops for good. The lock keeps Dispose from
      // running between the stopped check and the new pipe, which it would then never close.
      lock (gate) { if (stopped) break; try { server = MakePipe(); } catch { break; } }
      }
    }

    private static string Read(BinaryReader reader)
    {
      int size = reader.ReadInt32();
      // The 4096-byte limit matches the one Request checks before sending.
      if (size < 1 || size > 4096) throw new InvalidDataException();
      byte[] bytes = reader.ReadBytes(size);
      if (bytes.Length != size) throw new EndOfStreamException();
      return Encoding.UTF8.GetString(bytes);
    }

    internal static bool Request(string path)
    {
      try
      {
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName,
          PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
        {
        client.Connect(1300);
        using (BinaryReader reader = new BinaryReader(client, Encoding.UTF8, true))
        using (BinaryWriter writer = new BinaryWriter(client, Encoding.UTF8, true))
        {
        byte[] bytes = Encoding.UTF8.GetBytes(path);
        if (bytes.Length > 4096) return false;
        writer.Write(bytes.Length);
        writer.Write(bytes);
        writer.Flush();
        Task<bool> answer = Task.Run(() => reader.ReadBoolean());
        // Any timeout, connection failure or exception turns into false, so the caller only sees
        // success or failure.
        return answer.Wait(6100) && answer.Result;
        }
        }
      }
      catch { return false; }
    }

    public void Dispose()
    {
      // Disposing the server makes a blocked WaitForConnection throw, and the stopped flag, set
      // under the same lock, ends the loop instead of creating a new pipe.
      lock (gate) { stopped = true; try { server.Dispose(); } catch { } }
    }
  }

  // Chrome/Edge native messaging host.
  internal static class BrowserTabHost
  {
    private const string Name = "com.systems.desktop_pets";
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
      new System.Web.Script.Serialization.JavaScriptSerializer();
    internal static string Manifest(string executable)
    {
      return Json.Serialize(new {
        name = Name, description = "SYSTEMS Desktop Pets tab gestures",
        path = executable, type = "stdio",
        allowed_origins = new string[] { TabExtensionIdentity.Origin } });
    }

    internal static void Register()
    {
      string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYSTEMS Desktop Pets");
      Directory.CreateDirectory(root);
      string manifest = Path.Combine(root, "tab-host.json");
      // UTF8Encoding(false) writes the manifest without a byte-order mark.
      File.WriteAllText(manifest, Manifest(System.Reflection.Assembly.GetExecutingAssembly().Location),
        new UTF8Encoding(false));
      foreach (string vendor in new string[] { @"Google\Chrome", @"Microsoft\Edge" })
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
          @"Software\" + vendor + @"\NativeMessagingHosts\" + Name))
          key.SetValue(null, manifest, RegistryValueKind.String);
    }

    internal static void Reply(Stream input, Stream output)
    {
      bool ok = false;
      try
      {
        using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8, true))
        {
          // Each frame is a 32-bit length, read little-endian by BinaryReader, followed by that
          // many bytes of UTF-8 JSON.
          int size = reader.ReadInt32();
          if (size > 0 && size <= 4096)
          {
            byte[] bytes = reader.ReadBytes(size);
            if (bytes.Length == size)
            {
              Dictionary<string, object> message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
              object path;
              if (message.TryGetValue("path", out path) && path is string)
                ok = TabBridge.Request((string)path);
            }
          }
        }
      }
      catch { }
      // A reply is written even after a bad or failed message, so the browser gets {"ok":false}
      // rather than no answer.
      using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true))
      {
        byte[] answer = Encoding.UTF8.GetBytes(ok ? "{\"ok\":true}" : "{\"ok\":false}");
        writer.Write(answer.Length);
        writer.Write(answer);
        writer.Flush();
      }
    }
    internal static void Run()
    {
      Reply(Console.OpenStandardInput(), Console.OpenStandardOutput());
    }
  }

  internal static class TabExtensionIdentity
  {
    internal const string Origin = "chrome-extension://jejbmpeenhnoagjdoldmaeafbnokaemi/";
  }
}
