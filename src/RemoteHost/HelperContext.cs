using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Normezo.Viewer.Host.Service
{
    // The helper's side of the service pipe: one JSON object a line each way. Commands
    // from the service start remote sessions; session events go back. The helper ends
    // when the pipe closes.
    internal sealed class HelperContext : ApplicationContext
    {
        private readonly bool dryInput;
        private readonly Control ui = new Control();   // marshals the exit to the helper's UI thread
        private readonly NamedPipeClientStream pipe =
            new NamedPipeClientStream(".", ServiceNames.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        private readonly object writeLock = new object();
        private StreamWriter writer;

        public HelperContext(bool dryInput)
        {
            this.dryInput = dryInput;
            ui.CreateControl();
            new Thread(PipeLoop) { IsBackground = true, Name = "ServicePipe" }.Start();
        }

        private void PipeLoop()
        {
            try
            {
                pipe.Connect(30000);
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                lock (writeLock) writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                Log.Info("Terhubung ke service");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var cmd = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
                    if (Wire.Str(cmd, "cmd") != "session") continue;
                    var session = new RemoteSession(Wire.Str(cmd, "token"), Wire.Str(cmd, "from", "?"), dryInput, Send);
                    new Thread(session.Run) { IsBackground = true, Name = "RemoteSession" }.Start();
                }
                Log.Info("Pipe service ditutup");
            }
            catch (Exception ex) { Log.Warn("Pipe service: " + ex.Message); }
            ui.BeginInvoke((MethodInvoker)ExitThread);
        }

        private void Send(object evt)
        {
            try { lock (writeLock) writer.WriteLine(new JavaScriptSerializer().Serialize(evt)); }
            catch (Exception ex) { Log.Warn("Gagal mengirim ke service: " + ex.Message); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                pipe.Dispose();
                ui.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
