/*
 * Starts the Windows Forms application on an STA thread with visual styles and GDI+-independent
 * text rendering, runs MainForm until its window closes, and declares a set of interop structures
 * inside MainForm.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace SelleLia {
internal partial class MainForm : Form {
    /// <summary>
    /// Sequential layout keeps the fields in declared order for native marshalling, and the Unicode
    /// charset marshals the string fields as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo {
        public int Size; public string Reserved, Desktop, Title; public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size; public IntPtr Reserved2, StandardInput, StandardOutput, StandardError;
    }
    private struct ProcessInformation { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }
    private struct ProcessIoCounters { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
    private struct DataBlob { public int Size; public IntPtr Data; }
}
}

namespace SelleLia {
internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        // This call must come before any window exists, which is why it precedes the construction
        // of MainForm.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
}
