/*
 * Runs as a Windows service that listens on loopback port 1234, takes comma-separated text
 * commands from one local client at a time, and answers in ASCII with the results of calls on
 * rfid. OnStart starts the listener and a background thread running Wait4Connection. Each time
 * that thread accepts a client, it closes the previous stream, aborts the previous handler, and
 * starts HandleConnection for the new client. The handler copies the shared ns, clientSocket and
 * con_hndl fields when it starts, so Wait4Connection must set them before starting it. The mode
 * field is passed to rfid.setMode and rfid.Connect2Reader, and OnStart also rewrites any mms.cfg
 * files found at two paths.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Accespack_Reader
{
    [DesignerGenerated]
    public class Accesspack_reader : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// These values are passed as numbers to rfid.setMode and rfid.Connect2Reader, so the
        /// reader sees the numbers, not the names.
        /// </summary>
        private const int modeCASWA = 0;
        private const int modeSchlumberger = 1;
        private const int modeSchlumberger4K = 2;
        private const int modeSchlumbergerTemp = 3;
        /// <summary>
        /// Paths containing environment variables, expanded in setPerms; a file is rewritten only
        /// if it already exists at the expanded path.
        /// </summary>
        private const string MMS32 = "%WinDir%\\system32\\macromed\\flash\\mms.cfg";
        private const string MMS64 = "%WinDir%\\sysWOW64\\macromed\\flash\\mms.cfg";

        private object foo;
        private object logfile;
        /// <summary>
        /// Set only by ConnectTimer and TimerFired from the result of Connect2Reader; once it is
        /// true, neither of them tries again.
        /// </summary>
        private bool connected;
        private Timer t;
        private Timer t2;
        private TcpListener servSocket;
        private NetworkStream ns;
        private TcpClient clientSocket;
        private string cardserial;
        private Thread con_mgr;
        /// <summary>
        /// Wait4Connection and OnStop read this to decide whether to close ns and abort con_hndl;
        /// HandleConnection clears it when its loop ends.
        /// </summary>
        private bool threadRunning;
        private Thread con_hndl;
        /// <summary>
        /// Holds one of the mode constants; HandleConnection resets it to modeCASWA at the start of
        /// every connection.
        /// </summary>
        private int mode;
        private System.ComponentModel.IContainer components;

        public Accesspack_reader()
        {
            // Bound to loopback, so only local processes can connect; OnStart starts the listener,
            // not the constructor.
            servSocket = new TcpListener(IPAddress.Loopback, 1234);
            mode = modeCASWA;
            InitializeComponent();
        }

        /// <summary>
        /// Any write error is swallowed, so callers cannot tell whether the client got the reply.
        /// </summary>
        public void Respond(NetworkStream ns, string msg)
        {
            try
            {
                byte[] b = Encoding.ASCII.GetBytes(msg);
                ns.Write(b, 0, b.Length);
                ns.Flush();
            }
            catch (Exception e)
            {
                ProjectData.SetProjectError(e);
                ProjectData.ClearProjectError();
            }
        }

        public void Wait4Connection()
        {
            connected = false;
            servSocket.Start();
            threadRunning = false;
            while (true)
            {
                clientSocket = servSocket.AcceptTcpClient();
                clientSocket.ReceiveBufferSize = 2000;
                // A new client pre-empts the current one: the old stream is closed and the old
                // handler aborted before the shared fields are overwritten.
                if (threadRunning)
                {
                    ns.Close();
                    con_hndl.Abort();
                }
                // These fields must be set before Start, because the new handler copies them into
                // locals as its first step.
                ns = clientSocket.GetStream();
                con_hndl = new Thread(new ThreadStart(HandleConnection));
                con_hndl.IsBackground = true;
                con_hndl.Start();
                threadRunning = true;
            }
        }

        /// <summary>
        /// Appends incoming bytes to request until the text holds a carriage return, then splits it
        /// on commas: field 0 is the command and later fields are its arguments.
        /// </summary>
        public void HandleConnection()
        {
            // Local copies keep this thread on its own stream even after a later accept overwrites
            // the shared fields.
            NetworkStream ns = this.ns;
            TcpClient clientSocket = this.clientSocket;
            Thread con_hndl = this.con_hndl;
            string request = "";
            rfid.AuthObj ao = default(rfid.AuthObj);
            // The buffer is one byte larger than each read, so its last byte is always zero and
            // the copy loop below always stops.
            byte[] buffer = new byte[2001];
            string serial = "";
            string lastSerial = "";
            bool keepOpen = true;
            mode = modeCASWA;
            while (keepOpen)
            {
                try
                {
                    // The copy loop stops at the first zero byte rather than using the read count,
                    // so the buffer must be zeroed before every read.
                    for (int num = 0; num < buffer.Length; num = checked(num + 1))
                    {
                        buffer[num] = 0;
                    }
                    // A zero-byte read means the client closed its side, which ends the loop.
                    if (ns.Read(buffer, 0, buffer.Length - 1) == 0)
                    {
                        keepOpen = false;
                        continue;
                    }
                    // Bytes are appended to request, so a command that arrives over several reads
                    // is joined until the carriage return comes; a zero byte inside the data cuts
                    // the copy short.
                    for (int i = 0; buffer[i] > 0; i = checked(i + 1))
                    {
                        request += Conversions.ToString(Strings.Chr(buffer[i]));
                    }
                    // A socket policy request gets a policy that allows any domain on port 1234,
                    // and the session then ends.
                    if (Strings.InStr(request, "<policy-file-request/>") != 0)
                    {
                        Respond(ns, "<cross-domain-policy> <allow-access-from domain=\"*\" to-ports=\"1234\"/> </cross-domain-policy>");
                        keepOpen = false;
                        continue;
                    }
                    if (Strings.InStr(request, "\r") != 0)
                    {
                        string[] fields = request.Split(',');
                        // An unknown command gets no reply, and request is still cleared below.
                        switch (fields[0].Trim())
                        {
                            case "M0":
                                mode = modeCASWA;
                                Respond(ns, "OK");
                                break;
                            case "M1":
                                mode = modeSchlumberger;
                                Respond(ns, "OK");
                                break;
                            case "R":
                                // Conversion.Val reads the leading number, so "R,5\r" reads object
                                // 5; a slot outside the short range, or a missing field, throws
                                // and is caught by the general handler, which drops the request
                                // and keeps the connection open.
                                if (rfid.ReadObject(checked((short)Math.Round(Conversion.Val(fields[1].Trim()))), ref ao) == 0)
                                {
                                    // Type 0 is answered as #Empty; any other type is answered as
                                    // ID,Type,Expires.
                                    Respond(ns, (ao.Type != 0) ? (ao.ID + "," + ao.Type.ToString() + "," + ao.Expires + "\r\n") : "#Empty\r\n");
                                }
                                else
                                {
                                    Respond(ns, "#Error\r\n");
                                }
                                break;
                            case "E":
                                // Erasing writes an object with an empty ID and Expires and Type
                                // 0, the same shape that R reports as #Empty.
                                ao.ID = "";
                                ao.Type = 0;
                                ao.Expires = "";
                                Respond(ns, rfid.WriteObject(checked((short)Math.Round(Conversion.Val(fields[1]))), ao) ? "OK\r\n" : "#Error\r\n");
                                break;
                            case "G":
                                Respond(ns, rfid.getGIN() + "\r\n");
                                break;
                            case "W":
                                // The fields are slot, ID, Type and Expires: "W,3,ABC,2,X\r"
                                // writes ID ABC, Type 2 and Expires X to slot 3. A Type above 255
                                // overflows the checked byte cast.
                                ao.ID = fields[2].Trim();
                                ao.Type = checked((byte)Math.Round(Conversion.Val(fields[3].Trim())));
                                ao.Expires = fields[4].Trim();
                                Respond(ns, rfid.WriteObject(checked((short)Math.Round(Conversion.Val(fields[1].Trim()))), ao) ? "#WOK\r\n" : "#Error\r\n");
                                break;
                            case "S":
                                serial = rfid.GetCardSerial();
                                // The mode is worked out again only when the serial differs from
                                // the last one seen on this connection, so repeated polls of the
                                // same card skip the checks.
                                if (Operators.CompareString(serial, lastSerial, TextCompare: false) != 0)
                                {
                                    if (rfid.checkpki())
                                    {
                                        if (rfid.check4K())
                                        {
                                            mode = modeSchlumberger4K;
                                        }
                                        else
                                        {
                                            // Slot 0 is read in the plain mode to choose between
                                            // two modes: a one-character ID, an empty Expires and
                                            // Type 1 give modeSchlumbergerTemp, and anything else
                                            // gives modeSchlumberger.
                                            rfid.setMode(modeSchlumberger);
                                            rfid.ReadObject(0, ref ao);
                                            mode = (ao.ID.Trim().Length == 1 & ao.Expires.Trim().Length == 0 & ao.Type == 1) ? modeSchlumbergerTemp : modeSchlumberger;
                                        }
                                    }
                                    else
                                    {
                                        mode = modeCASWA;
                                    }
                                    // All branches reach this call, so the reader is told the
                                    // final mode, including after the 4K and CASWA branches that
                                    // do not call setMode themselves.
                                    rfid.setMode(checked((byte)mode));
                                    lastSerial = serial;
                                }
                                Respond(ns, "#SN:" + serial + "\r\n");
                                break;
                            case "C":
                                // Connects in the current mode; on failure the session ends after
                                // the error reply.
                                if (rfid.Connect2Reader(mode))
                                {
                                    Respond(ns, "OK");
                                    keepOpen = true;
                                }
                                else
                                {
                                    Respond(ns, "#Error\r\n");
                                    keepOpen = false;
                                }
                                break;
                            // Closes the stream and socket here; the cleanup after the loop closes
                            // them again.
                            case "D":
                                ns.Close();
                                ns.Dispose();
                                clientSocket.Close();
                                keepOpen = false;
                                break;
                            // B sends no reply.
                            case "B":
                                rfid.rf_beep(0, checked((byte)Math.Round(Conversion.Val(fields[1].Trim()))));
                                break;
                            case "V":
                                Respond(ns, "4.2\r\n");
                                break;
                            case "m":
                                Respond(ns, Conversions.ToString(rfid.getMapMode()) + "\r\n");
                                break;
                        }
                        request = "";
                    }
                }
                catch (System.IO.IOException ex) when (ns.CanRead)
                {
                    ProjectData.SetProjectError(ex);
                    keepOpen = false;
                    ProjectData.ClearProjectError();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    request = "";
                    ProjectData.ClearProjectError();
                }
            }
            // Cleared before the self-abort, so a later accept finds no running handler to close.
            threadRunning = false;
            ns.Close();
            clientSocket.Close();
            con_hndl.Abort();
        }

        /// <summary>
        /// Tries to connect in CASWA mode only while connected is false, clearing cardserial first;
        /// the object parameter fits a threading timer callback.
        /// </summary>
        private void ConnectTimer(object stateinfo)
        {
            if (!connected)
            {
                cardserial = "";
                connected = rfid.Connect2Reader(modeCASWA);
            }
        }

        /// <summary>
        /// The listener is started here and again at the top of Wait4Connection, on the accept
        /// thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            servSocket.Start();
            con_mgr = new Thread(new ThreadStart(Wait4Connection));
            con_mgr.IsBackground = true;
            con_mgr.Start();
            setPerms();
        }

        /// <summary>
        /// Closes the active client stream and aborts its handler, if there is one, then aborts the
        /// accept thread.
        /// </summary>
        protected override void OnStop()
        {
            if (threadRunning)
            {
                ns.Close();
                con_hndl.Abort();
            }
            con_mgr.Abort();
        }

        /// <summary>
        /// Makes the same retry as ConnectTimer, but with an event-handler signature and without
        /// clearing cardserial.
        /// </summary>
        private void TimerFired(object sender, EventArgs e)
        {
            if (!connected)
            {
                connected = rfid.Connect2Reader(modeCASWA);
            }
        }

        /// <summary>
        /// Overwrites each of the two mms.cfg files that exists with the same nine fixed setting
        /// lines; the false argument replaces the file instead of appending. A missing file is not
        /// created, and a write error is swallowed, so the second file is still tried.
        /// </summary>
        private void setPerms()
        {
            string path32 = Environment.ExpandEnvironmentVariables(MMS32);
            string path64 = Environment.ExpandEnvironmentVariables(MMS64);
            if (System.IO.File.Exists(path32))
            {
                try
                {
                    System.IO.StreamWriter writer = new System.IO.StreamWriter(path32, false);
                    writer.WriteLine("AVHardwareDisable=1");
                    writer.WriteLine("AllowUserLocalTrust=0");
                    writer.WriteLine("AutoUpdateDisable=0");
                    writer.WriteLine("DisableProductDownload=0");
                    writer.WriteLine("DisableSockets=1");
                    writer.WriteLine("EnableSocketsTo=localhost");
                    writer.WriteLine("LegacyDomainMatching=0");
                    writer.WriteLine("RTMFPP2PDisable=1");
                    writer.WriteLine("ThirdPartyStorage=0");
                    writer.Close();
                }
                catch (Exception e)
                {
                    ProjectData.SetProjectError(e);
                    ProjectData.ClearProjectError();
                }
            }
            if (System.IO.File.Exists(path64))
            {
                try
                {
                    System.IO.StreamWriter writer2 = new System.IO.StreamWriter(path64, false);
                    writer2.WriteLine("AVHardwareDisable=1");
                    writer2.WriteLine("AllowUserLocalTrust=0");
                    writer2.WriteLine("AutoUpdateDisable=0");
                    writer2.WriteLine("DisableProductDownload=0");
                    writer2.WriteLine("DisableSockets=1");
                    writer2.WriteLine("EnableSocketsTo=localhost");
                    writer2.WriteLine("LegacyDomainMatching=0");
                    writer2.WriteLine("RTMFPP2PDisable=1");
                    writer2.WriteLine("ThirdPartyStorage=0");
                    writer2.Close();
                }
                catch (Exception e)
                {
                    ProjectData.SetProjectError(e);
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Disposes the designer container if there is one, and the finally block always calls the
        /// base Dispose.
        /// </summary>
        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Run blocks while the service is hosted and returns when it stops.
        /// </summary>
        [MTAThread]
        [DebuggerNonUserCode]
        public static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[] { new Accesspack_reader() });
        }

        /// <summary>
        /// Sets ServiceName to the same name the installer registers.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            ServiceName = "Accesspack_reader";
        }
    }
}
