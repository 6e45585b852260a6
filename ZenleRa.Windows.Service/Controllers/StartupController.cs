/*
 * Starts the service's subsystems on a background thread after a delay and an update check, and
 * stops them on request. Start checks isThreadRunning, takes the lock, then checks again, so a
 * second startup thread is not launched while one is running. The startup thread clears
 * isThreadRunning when it finishes, which lets a later Start launch a new one. Stop sets the
 * stopping flag, which the thread reads before it starts any subsystem.
 */
using ZenleRa.Windows.Service.Common.Controllers;

namespace ZenleRa.Windows.Service.Controllers
{
public class StartupController
{
	private static StartupController current;
	
	
	private bool stopping;
	
	private System.Threading.Thread startupThread;
	
	private bool isThreadRunning;
	
	private object threadLock = new object();

	private StartupController()
	{
	}
	
	public static StartupController Current
	{
		get
		{
			return current;
		}
	}

    static StartupController()
	{
	    current = new StartupController();
	}

    public void Start()
    {
        if (!isThreadRunning)
        {
            lock (threadLock)
            {
                if (!isThreadRunning)
                {
                    stopping = false;
                    startupThread = new System.Threading.Thread(StartupThreadStart);
                    startupThread.Start();
                    isThreadRunning = true;
                }
            }
        }
    }

    public void Stop()
    {
        // The flag is set before the subsystems are stopped, so a startup thread that has not yet
        // reached its check skips starting them.
        stopping = true;
        ZenleRa.Windows.Service.Controllers.UpdateController.Current.Stop();
        ZenleRa.Windows.Service.Controllers.ArchiveDatabaseController.Current.Stop();
        MobileUnitCommunicationController.Current.Stop();
        ServerListenController.Current.Stop();
    }

    /// <summary>
    /// Sleeps 5000 ms, then loads client info before the update check. When the check returns true,
    /// or Stop came first, polling, the listener and unit communication are never started.
    /// </summary>
    private void StartupThreadStart()
    {
        System.Threading.Thread.Sleep(5000);
        ClientInfoController.Current.LoadClientInfo();

        if(!stopping && !UpdateController.Current.CheckUpdateNow())
        {
            UpdateController.Current.StartUpdateCheck();
            ServerListenController.Current.Start();
            MobileUnitCommunicationController.Current.Start();
            ArchiveDatabaseController.Current.StartArchiveCheck();
        }

        // The flag is cleared after both outcomes of the check, so a later Start is not blocked.
        isThreadRunning = false;

    }
}
}
