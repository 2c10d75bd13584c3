// Stand-in for the native dialog plugin (MobileNativeDialog, MobileNativeRateUs, MNDialogResult, MNAndroidNative):
// showing prints the dialog and keeps it as the one showing; Answer (the host's `dialog RESULT`) answers it
// through OnComplete; dismissDialog closes it unanswered.
using System;

public enum MNDialogResult
{
    YES,
    NO,
    RATED,
    REMIND,
    DECLINED
}

public abstract class MNPopup
{
    public static MNPopup Showing { get; private set; }

    public event Action<MNDialogResult> OnComplete;

    protected void Show(string text)
    {
        Showing = this;
        Console.WriteLine("[dialog] " + text);
    }

    // A tap on the dialog now showing
    public static void Answer(MNDialogResult result)
    {
        MNPopup popup = Showing;
        Showing = null;
        popup?.OnComplete?.Invoke(result);
    }

    internal static void Dismiss()
    {
        Showing = null;
    }
}

public class MobileNativeDialog : MNPopup
{
    public MobileNativeDialog(string title, string message)
    {
        Show(title + ": " + message + " [YES] [NO]");
    }
}

public class MobileNativeRateUs : MNPopup
{
    readonly string text;

    public MobileNativeRateUs(string title, string message, string yes, string later, string no)
    {
        text = title + " " + message + " [" + yes + " = RATED] [" + later + " = REMIND] [" + no + " = DECLINED]";
    }

    public void SetAndroidAppUrl(string url)
    {
    }

    public void Start()
    {
        Show(text);
    }
}

public static class MNAndroidNative
{
    public static void dismissDialog()
    {
        if (MNPopup.Showing != null)
        {
            Console.WriteLine("[dialog] dismissed");
        }
        MNPopup.Dismiss();
    }
}
