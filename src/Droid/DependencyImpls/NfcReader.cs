/*
 * Runs the NFC adapter in reader mode on the current activity and passes each discovered tag's id
 * bytes to a single callback. Connect returns a new Guid handle. Disconnect acts only when given
 * the current handle, so a stale handle cannot stop a newer session. Connecting again first ends
 * the previous session.
 */
using Android.App;
using Android.Nfc;
using Android.OS;
using MireVel.NFC;
using Microsoft.Maui.ApplicationModel;
using Platform = Microsoft.Maui.ApplicationModel.AndroidPlatform;
using Application = Android.App.Application;
using System;

namespace MireVel.Droid.DependencyImpls;

public class NfcReader : Java.Lang.Object, INfcReader, NfcAdapter.IReaderCallback
{
    private readonly NfcAdapter? _nfc;
    private Action<byte[]>? _onTagDiscovered;
    private Activity? _currActivity;
    private Guid _currHandle;

    public NfcReader()
    {
        // The adapter is null on devices without NFC, which IsSupported reports.
        _nfc = NfcAdapter.GetDefaultAdapter(Application.Context);
    }

    public bool IsSupported() => _nfc != null;
    public bool IsEnabled() => _nfc?.IsEnabled ?? false;

    public Guid Connect(Action<byte[]> onTagDiscovered)
    {
        // On the first call _currHandle is Guid.Empty and no activity is stored, so this does
        // nothing.
        Disconnect(_currHandle);

        _currHandle = Guid.NewGuid();

        // Reader mode then delivers only NFC-A tags and does not read their NDEF content.
        const NfcReaderFlags FLAGS =
            NfcReaderFlags.NfcA |
            NfcReaderFlags.SkipNdefCheck;

        _onTagDiscovered = onTagDiscovered;
        _currActivity = Platform.CurrentActivity;

        try
        {
            // Errors, including a missing adapter, are logged, and the handle is still returned.
            _nfc!.EnableReaderMode(_currActivity, this, FLAGS, null);
        }
        catch (Exception exc)
        {
            Log.Error(exc, "NfcReader failed to enable reader mode");
        }

        return _currHandle;
    }

    public void Disconnect(Guid handle)
    {
        if (handle == _currHandle && _currActivity != null)
        {
            try
            {
                _nfc!.DisableReaderMode(_currActivity);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "NfcReader failed to disable reader mode");
            }

            _onTagDiscovered = null;
            _currActivity = null;
        }
    }

    public void OnTagDiscovered(Android.Nfc.Tag? tag)
    {
        // The callback gets the tag's raw id bytes. After Disconnect it is null, and tags are
        // ignored.
        _onTagDiscovered?.Invoke(tag!.GetId()!);
    }
}
