/*
 * Runs a firmware update on a BackgroundWorker while the dialog shows its progress, then keeps the
 * outcome in Result and closes itself. Loading the form creates and starts the worker. The worker
 * builds a HidBootloader from the constructor's values and passes itself to Bootload, so progress
 * and cancellation reach that call. Progress reports move the bar, and completion copies the
 * status and closes the form. Both Cancel and closing ask for cancellation, and closing then waits
 * until the worker has stopped.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace EZRadioPro_Dongle
{
  public partial class FormBootload : Form
  {
    /// <summary>
    /// Created only in the Load handler, so Cancel and FormClosing rely on the form having loaded
    /// first.
    /// </summary>
    protected BackgroundWorker  m_bwThread;

    protected UInt16  m_bootloaderVersion;
    protected UInt16  m_applicationType;
    protected UInt16  m_applicationVersion;
    protected UInt16  m_vid;
    protected UInt16  m_pid;
    protected String  m_serial;
    protected String  m_hexFileName;

    /// <summary>
    /// Callers read this after ShowDialog returns; it keeps Fail unless the worker finishes without
    /// an exception.
    /// </summary>
    public HidBootloader.BootloadStatus Result = HidBootloader.BootloadStatus.Fail;

    public FormBootload(UInt16 bootloaderVersion, UInt16 applicationType, UInt16 applicationVersion, UInt16 vid, UInt16 pid, String serial, String hexFileName)
    {
      InitializeComponent();

      m_bootloaderVersion = bootloaderVersion;
      m_applicationType = applicationType;
      m_applicationVersion = applicationVersion;
      m_vid = vid;
      m_pid = pid;
      m_serial = serial;
      m_hexFileName = hexFileName;
    }

    private void FormBootload_Load(object sender, EventArgs e)
    {
      m_bwThread = new BackgroundWorker();
      m_bwThread.WorkerReportsProgress = true;
      m_bwThread.WorkerSupportsCancellation = true;
      m_bwThread.DoWork += new DoWorkEventHandler(Work);
      m_bwThread.ProgressChanged += new ProgressChangedEventHandler(WorkProgress);
      m_bwThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkComplete);
      // Started from Load on the UI thread, so ProgressChanged and RunWorkerCompleted run on that
      // thread and may touch the controls.
      m_bwThread.RunWorkerAsync();
    }

    private void Work(object sender, DoWorkEventArgs e)
    {
      BackgroundWorker bwAsync = sender as BackgroundWorker;
      HidBootloader bootloader = new HidBootloader(m_bootloaderVersion, m_applicationType, m_applicationVersion);

      // A cancel makes Bootload return Cancelled, so the result is always Bootload's status.
      e.Result = bootloader.Bootload(m_vid, m_pid, m_serial, m_hexFileName, bwAsync);
    }

    private void WorkProgress(object sender, ProgressChangedEventArgs e)
    {
      // The designer leaves the bar at its default 0 to 100 range, so reported percentages must
      // stay inside it or the setter throws.
      progressBar1.Value = e.ProgressPercentage;
    }

    private void WorkComplete(object sender, RunWorkerCompletedEventArgs e)
    {
      // An exception in the worker leaves Result at Fail.
      if (e.Error == null)
      {
        Result = (HidBootloader.BootloadStatus)e.Result;
      }

      // By now IsBusy is already false, so the wait loop in FormClosing ends at once.
      this.Close();
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
      if (m_bwThread.IsBusy)
      {
        // CancelAsync only sets CancellationPending; the form stays open until completion closes
        // it.
        m_bwThread.CancelAsync();
      }
    }

    private void FormBootload_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (m_bwThread.IsBusy)
      {
        m_bwThread.CancelAsync();
      }
      // IsBusy only turns false once the completion callback posted to this thread has run, so
      // without pumping messages this loop would never end.
      while (m_bwThread.IsBusy)
      {
        // Waits for the worker, as FormWait does, so that it won't update a closed form.
        Application.DoEvents();
      }
    }
  }
}
