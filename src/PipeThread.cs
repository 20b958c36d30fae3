/*
 * Listens on a named pipe for update requests and forwards them to Service.AddUpdateRequest. Run
 * serves one client at a time: it creates a single-instance, message-mode pipe, waits for a
 * connection, reads one message, handles it, and disposes the pipe before creating the next. A
 * failed pipe creation is retried after one second, and cancellation ends Run.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsService {
  public class PipeThread {
    private static readonly PipeSecurity m_pipeSecurity = CreatePipeSecurity();

    /// <summary>
    /// Exceptions outside the per-connection try, including a cancellation during one of the
    /// delays, end the loop and are logged as fatal.
    /// </summary>
    public static async Task Run(CancellationToken token)
    {
      try {
        while (!token.IsCancellationRequested) {
          using (var pipe = CreatePipe(m_pipeSecurity)) {
            if (pipe == null) {
              await Task.Delay(1000, token);
              continue;
            }

            try {
              await pipe.WaitForConnectionAsync(token);

              if (token.IsCancellationRequested) {
                return;
              }

              string sPipeMessage = await ReadPipeMessageAsync(pipe, token);

              if (!string.IsNullOrEmpty(sPipeMessage)) {
                HandlePipeMessage(sPipeMessage);
              }
            }
            catch (OperationCanceledException) {
              return;
            }
            catch (IOException) {
              // Broken pipe, normal if client disconnects suddenly
            }
            catch (Exception ex) {
              LogHelper.Log("PipeThread exception: " + ex);
            }
          }

          await Task.Delay(100, token);
        }
      }
      catch (Exception ex) {
        LogHelper.Log("PipeThread.Fatal: " + ex);
      }
    }


    /// <summary>
    /// With these two rules, processes of any signed-in user can connect and send requests, not
    /// only the account running the service.
    /// </summary>
    static PipeSecurity CreatePipeSecurity()
    {
      var security = new PipeSecurity();

      security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));         // User kann lesen und schreiben
      security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));             // SYSTEM hat volle Rechte

      return security;
    }


    static NamedPipeServerStream CreatePipe(PipeSecurity security)
    {
      try {
        return new NamedPipeServerStream(
          "updatepipe7c294b38-2655-402c-b9c5-daebc94309a7",
          PipeDirection.InOut,
          1,   // MaximumInstanceCount
          PipeTransmissionMode.Message,
          PipeOptions.Asynchronous,
          1024,   // In buffer
          1024,   // Out buffer
          security);
      }
      catch (Exception ex) {
        LogHelper.Log("CreatePipe failed: " + ex);
        return null;
      }
    }


    /// <summary>
    /// Reads in 4096-byte chunks until the pipe reports the message complete or the client closes,
    /// then decodes all collected bytes at once as UTF-8.
    /// </summary>
    static async Task<string> ReadPipeMessageAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
      using (var ms = new MemoryStream()) {
        byte[] buffer = new byte[4096];

        do {
          int read = await pipe.ReadAsync(buffer, 0, buffer.Length, token);
          if (read == 0) {
            break;
          }

          ms.Write(buffer, 0, read);
        }
        while (!pipe.IsMessageComplete && !token.IsCancellationRequested);

        return Encoding.UTF8.GetString(ms.ToArray());
      }
    }


    /// <summary>
    /// Only the text after the first '#' is used: "x#name" forwards "name", and a message without
    /// '#' or ending in '#' is ignored.
    /// </summary>
    static void HandlePipeMessage(string sPipeMessage)
    {
      LogHelper.Log("PipeThread received: " + sPipeMessage);

      int iIndexHashtag = sPipeMessage.IndexOf("#");
      if (iIndexHashtag < 0) {
        return;
      }

      string sPipeMessageAfter = sPipeMessage.Substring(iIndexHashtag + 1);
      if (!string.IsNullOrEmpty(sPipeMessageAfter)) {
        Service.AddUpdateRequest(sPipeMessageAfter);
      }
    }
  }
}
