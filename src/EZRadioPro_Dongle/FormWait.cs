/*
 * Shows a modal wait dialog while a background task polls for a HID device with a given VID, PID
 * and serial number, and reports through DialogResult whether it came up in the requested bootload
 * mode. Loading the form starts a BackgroundWorker that repeats the probe about every 15 ms until
 * it matches, is cancelled, or the timeout passes. WorkComplete turns that outcome into OK, Cancel
 * or Abort and closes the form. The Cancel button and form closing both request cancellation of
 * the same worker.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace EZRadioPro_Dongle
{
  public partial class FormWait : Form
  {
    /// <summary>
    /// Created and started in FormWait_Load; the Cancel and FormClosing handlers read it later.
    /// </summary>
    protected BackgroundWorker  m_bwThread;

    protected UInt16  m_vid;
    protected UInt16  m_pid;
    protected String  m_serial;
    protected Boolean m_bootloadMode;
    /// <summary>
    /// Milliseconds, compared against the elapsed Environment.TickCount in Work's loop.
    /// </summary>
    protected UInt32  m_timeout;
    /// <summary>
    /// Milliseconds slept after the polling loop ends, whatever the outcome.
    /// </summary>
    protected UInt32  m_minTime;

    public FormWait(UInt16 vid, UInt16 pid, String serial, Boolean bootloadMode, UInt32 timeout, UInt32 minTime)
    {
      InitializeComponent();

      m_vid = vid;
      m_pid = pid;
      m_serial = serial;
      m_bootloadMode = bootloadMode;
      m_timeout = timeout;
      m_minTime = minTime;
    }

    private void FormWait_Load(object sender, EventArgs e)
    {
      m_bwThread = new BackgroundWorker();
      m_bwThread.WorkerReportsProgress = false;
      m_bwThread.WorkerSupportsCancellation = true;
      m_bwThread.DoWork += new DoWorkEventHandler(Work);
      m_bwThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkComplete);
      m_bwThread.RunWorkerAsync();
    }

    private void Work(object sender, DoWorkEventArgs e)
    {
      BackgroundWorker bwAsync = sender as BackgroundWorker;
      HidApplication app = new HidApplication();
      // Stored as UInt32 so the loop condition's truncating cast gives elapsed time across counter
      // wraparound: start 4294967040, later TickCount 256, difference cast to UInt32 is 512.
      UInt32 tickCount = (UInt32)Environment.TickCount;
      UInt32 index = 0;
      Boolean mode = false;

      e.Result = false;

      do
      {
        // Connect is tried only once the device shows up in the index lookup.
        if (SLAB_HID_DEVICE.Hid.GetDeviceIndex(m_vid, m_pid, m_serial, ref index))
        {
          if (app.Connect(m_vid, m_pid, m_serial, 500, 500))
          {
            // A device found in the other mode is closed and polling goes on, so this waits for
            // the device to reappear in the wanted mode.
            if (app.GetBootloadMode(ref mode) && mode == m_bootloadMode)
            {
              app.Close();
              e.Result = true;
              break;
            }

            app.Close();
          }
        }

        // Cancellation is checked only after a probe that did not match, so a probe already
        // running finishes first.
        if (bwAsync.CancellationPending)
        {
          e.Cancel = true;
          break;
        }

        System.Threading.Thread.Sleep(15);
      }
      while ((UInt32)(Environment.TickCount - tickCount) < m_timeout);
      // Also runs after a cancel or timeout, since both leave the loop by break or by the
      // condition.
      System.Threading.Thread.Sleep((Int32)m_minTime);
    }

    /// <summary>
    /// Checks cancellation first, then an exception thrown in Work, then the result; a timeout
    /// (false) and an exception both become Abort.
    /// </summary>
    private void WorkComplete(object sender, RunWorkerCompletedEventArgs e)
    {
      if (e.Cancelled)
      {
        DialogResult = System.Windows.Forms.DialogResult.Cancel;
      }
      else if (e.Error != null)
      {
        DialogResult = System.Windows.Forms.DialogResult.Abort;
      }
      else if ((Boolean)e.Result)
      {
        DialogResult = System.Windows.Forms.DialogResult.OK;
      }
      else
      {
        DialogResult = System.Windows.Forms.DialogResult.Abort;
      }

      this.Close();
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
      // CancelAsync only sets CancellationPending; Work sees it at its next check.
      if (m_bwThread.IsBusy)
      {
        m_bwThread.CancelAsync();
      }
    }

    private void FormWait_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (m_bwThread.IsBusy)
      {
        m_bwThread.CancelAsync();
      }
      while (m_bwThread.IsBusy)
      {
        //
        // NOTE:
        //
        //  The worker is canceled above and this thread waits until it completes,
        //  so that it won't try to update the form when it is no longer valid.
        //  Application.DoEvents() keeps processing messages while waiting.
        //
        Application.DoEvents();
      }
    }
  }
}
