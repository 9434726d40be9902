/*
 * Backs a page where a user attaches one paper photo and up to four cargo photos to a docket. It
 * edits private copies of the thumbnails and base64 strings taken from the owning DocketVm, so
 * nothing reaches the docket until a save. The page must call OnManagePhotosAppearingAsync when
 * shown, which subscribes to the stores and the shell and builds the commands, and
 * OnManagePhotosDisappearing when hidden to undo both. Camera captures and deletions go through
 * UpdatePhotos, which compacts the cargo slots and refreshes every bound property. Saving encodes
 * each slot as a change string on the Docket and schedules an upsert, and the static Apply methods
 * decode those strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MireVel.ImageProcessing;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels
{
    public class DocketPhotosVm : VmBase
    {
        /// <summary>
        /// Set true for the whole capture, including both resizes, and reset in a finally so a
        /// failed or unsupported capture never leaves it stuck on.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Every command stays null until the page appears and is nulled again when it disappears,
        /// so bindings get no command while the page is not shown.
        /// </summary>
        private ICommand _closeCommand;
        public ICommand CloseCommand
        {
            get => _closeCommand;
            private set => SetProperty(ref _closeCommand, value);
        }

        private ICommand _beginSaveCommand;
        public ICommand BeginSaveCommand
        {
            get => _beginSaveCommand;
            private set => SetProperty(ref _beginSaveCommand, value);
        }

        private ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            private set => SetProperty(ref _cancelCommand, value);
        }

        private ICommand _updatePaperPhotoCommandCommand;
        public ICommand UpdatePaperPhotoCommand
        {
            get => _updatePaperPhotoCommandCommand;
            private set => SetProperty(ref _updatePaperPhotoCommandCommand, value);
        }

        private ICommand _updateCargoPhoto0CommandCommand;
        public ICommand UpdateCargoPhoto0Command
        {
            get => _updateCargoPhoto0CommandCommand;
            private set => SetProperty(ref _updateCargoPhoto0CommandCommand, value);
        }

        private ICommand _updateCargoPhoto1CommandCommand;
        public ICommand UpdateCargoPhoto1Command
        {
            get => _updateCargoPhoto1CommandCommand;
            private set => SetProperty(ref _updateCargoPhoto1CommandCommand, value);
        }

        private ICommand _updateCargoPhoto2CommandCommand;
        public ICommand UpdateCargoPhoto2Command
        {
            get => _updateCargoPhoto2CommandCommand;
            private set => SetProperty(ref _updateCargoPhoto2CommandCommand, value);
        }

        private ICommand _updateCargoPhoto3CommandCommand;
        public ICommand UpdateCargoPhoto3Command
        {
            get => _updateCargoPhoto3CommandCommand;
            private set => SetProperty(ref _updateCargoPhoto3CommandCommand, value);
        }

        /// <summary>
        /// Raw JPEG bytes of the paper thumbnail, where null means no paper photo. The two strings
        /// below hold the base64 thumbnail and full-size photo, and TakePaperPhotoAsync and the
        /// Delete action set or clear them together with it.
        /// </summary>
        private byte[] _paperThumb;
        private string _paperThumbStr;
        private string _paperPhotoStr;
        /// <summary>
        /// The factory opens a fresh MemoryStream over the same byte array each time it is called,
        /// so the image can be read more than once.
        /// </summary>
        public ImageSource PaperThumbSource => _paperThumb == null ? null : ImageSource.FromStream(() => new MemoryStream(_paperThumb));

        /// <summary>
        /// Parallel arrays indexed by cargo slot, where one index holds one photo's thumbnail
        /// bytes, base64 thumbnail and base64 photo. The slot properties below and UpdatePhotos
        /// read indexes 0 to 3, so Docket.CargoPhotoCount must be at least 4.
        /// </summary>
        private readonly byte[][] _cargoThumbs = new byte[Docket.CargoPhotoCount][];
        private readonly string[] _cargoThumbStrs = new string[Docket.CargoPhotoCount];
        private readonly string[] _cargoPhotoStrs = new string[Docket.CargoPhotoCount];
        public ImageSource CargoThumb0Source => _cargoThumbs[0] == null ? null : ImageSource.FromStream(() => new MemoryStream(_cargoThumbs[0]));
        public ImageSource CargoThumb1Source => _cargoThumbs[1] == null ? null : ImageSource.FromStream(() => new MemoryStream(_cargoThumbs[1]));
        public ImageSource CargoThumb2Source => _cargoThumbs[2] == null ? null : ImageSource.FromStream(() => new MemoryStream(_cargoThumbs[2]));
        public ImageSource CargoThumb3Source => _cargoThumbs[3] == null ? null : ImageSource.FromStream(() => new MemoryStream(_cargoThumbs[3]));

        /// <summary>
        /// Read live from the run on every fetch. Once photos are submitted, the add buttons hide
        /// and both update commands return without acting.
        /// </summary>
        public bool IsPaperPhotoVisible => _docketVm.RunVm.Run.AllowDocketPaperPhoto;
        public bool AreCargoPhotosVisible => _docketVm.RunVm.Run.AllowDocketCargoPhotos;
        public bool AreSubmitted => _docketVm.RunVm.Run.PhotosSubmitted;
        public bool AreUnsubmitted => !_docketVm.RunVm.Run.PhotosSubmitted;
        public bool IsPaperThumbVisible => _paperThumb != null;
        public bool IsCargoThumb0Visible => _cargoThumbs[0] != null;
        public bool IsCargoThumb1Visible => _cargoThumbs[1] != null;
        public bool IsCargoThumb2Visible => _cargoThumbs[2] != null;
        public bool IsCargoThumb3Visible => _cargoThumbs[3] != null;
        public bool IsAddPaperPhotoButtonVisible => AreUnsubmitted && _paperThumb == null;
        /// <summary>
        /// The cargo add buttons form a chain: slot N's button shows only when slot N-1 holds a
        /// photo and slot N is empty. Because UpdatePhotos keeps filled slots at the front, only
        /// the first empty slot offers an add button; thumbs [A, B, null, null] show just the slot
        /// 2 button.
        /// </summary>
        public bool IsAddCargoPhoto0ButtonVisible => AreUnsubmitted && _cargoThumbs[0] == null;
        public bool IsAddCargoPhoto1ButtonVisible => AreUnsubmitted && _cargoThumbs[1] == null && _cargoThumbs[0] != null;
        public bool IsAddCargoPhoto2ButtonVisible => AreUnsubmitted && _cargoThumbs[2] == null && _cargoThumbs[1] != null;
        public bool IsAddCargoPhoto3ButtonVisible => AreUnsubmitted && _cargoThumbs[3] == null && _cargoThumbs[2] != null;

        private readonly DocketVm _docketVm;
        /// <summary>
        /// Copies the DocketVm's current photo state so that edits here stay local until Save.
        /// Array.Copy copies element references, which suffices because photos are replaced here
        /// and never changed in place.
        /// </summary>
        public DocketPhotosVm(DocketVm docketVm)
        {
            _docketVm = docketVm;

            _paperThumb = _docketVm.PaperThumb;
            _paperThumbStr = _docketVm.PaperThumbStr;
            _paperPhotoStr = _docketVm.PaperPhotoStr;
            
            Array.Copy(_docketVm.CargoThumbs, _cargoThumbs, Docket.CargoPhotoCount);
            Array.Copy(_docketVm.CargoThumbStrs, _cargoThumbStrs, Docket.CargoPhotoCount);
            Array.Copy(_docketVm.CargoPhotoStrs, _cargoPhotoStrs, Docket.CargoPhotoCount);
        }

        /// <summary>
        /// Compares only the thumbnail strings, since each photo string changes together with its
        /// thumb. A deleted paper photo (null) against a stored thumb counts as a change, and so
        /// does any cargo slot whose content moved during compaction.
        /// </summary>
        private bool HasChanges()
        {
            return _paperThumbStr != _docketVm.PaperThumbStr ||
                       _cargoThumbStrs.Where((v, i) => v != _docketVm.CargoThumbStrs[i]).Any();
        }

        /// <summary>
        /// Encodes the local state as change strings on the Docket model, then asks the DocketVm to
        /// refresh its thumbnails. The four cargo entries match slots 0 to 3.
        /// </summary>
        private void UpdateModel()
        {
            _docketVm.Docket.PaperPhotoChange = GetPaperPhotoChangeStr();
            _docketVm.Docket.CargoPhotoChanges =
            [
                GetCargoPhotoChangeStr(0),
                GetCargoPhotoChangeStr(1),
                GetCargoPhotoChangeStr(2),
                GetCargoPhotoChangeStr(3)
            ];
            _docketVm.UpdateThumbs(true);
        }

        /// <summary>
        /// Paper change codes: null keeps the stored photo, an empty string deletes it, and
        /// "thumb,photo" replaces it. An unchanged thumbnail yields null. A thumbnail without a
        /// photo string is encoded as a delete. Base64 has no commas, so the comma separates the
        /// two parts unambiguously.
        /// </summary>
        private string GetPaperPhotoChangeStr()
        {
            if (string.IsNullOrWhiteSpace(_paperThumbStr))
                return string.Empty;
            if (_docketVm.Docket.PaperThumb == _paperThumbStr)
                return null; // no change
            if (string.IsNullOrWhiteSpace(_paperPhotoStr))
                return string.Empty;
            return _paperThumbStr + "," + _paperPhotoStr;
        }

        /// <summary>
        /// Cargo change codes per slot: null leaves the slot empty, a decimal index copies that
        /// slot of Docket.CargoThumbs, and "thumb,photo" adds a new photo. Example: with stored
        /// thumbs [A, B, C, null], deleting A compacts the slots to [B, C, null, null], which
        /// encodes as ["1", "2", null, null], so the kept photos are not sent again.
        /// </summary>
        private string GetCargoPhotoChangeStr(int index)
        {
            var thumbStr = _cargoThumbStrs[index];
            if (string.IsNullOrWhiteSpace(thumbStr))
                return null;
            // Only the first matching stored slot is used, so a thumbnail stored twice always
            // refers to the lower index.
            var refIndex = _docketVm.Docket.CargoThumbs.Select((v, i) => new {v, i}).FirstOrDefault(a => a.v == thumbStr)?.i;
            if (refIndex != null)
                return refIndex.ToString(); // reference existing entry
            var photoStr = _cargoPhotoStrs[index];
            if (string.IsNullOrWhiteSpace(photoStr))
                return null;
            return thumbStr + "," + photoStr; // add new entry
        }

        /// <summary>
        /// Decodes PaperPhotoChange against the stored PaperThumb. On null it returns the stored
        /// thumb with a null photo, on an empty string both outputs are null, and otherwise it
        /// returns the two comma-separated parts.
        /// </summary>
        public static void ApplyPaperPhotoChangeStr(MireVel.Models.Bd2Api.Docket docket, out string thumbStr, out string photoStr)
        {
            thumbStr = docket.PaperThumb;
            photoStr = null;

            if (docket.PaperPhotoChange == null)
                return; // no change
            if (docket.PaperPhotoChange == string.Empty)
            {
                thumbStr = null;    // delete entry
                return;
            }

            var parts = docket.PaperPhotoChange.Split(',');
            thumbStr = parts[0];
            photoStr = parts[1];
        }

        /// <summary>
        /// Decodes one cargo slot. A null CargoPhotoChanges list leaves every slot as stored, but a
        /// null entry inside the list clears that slot, matching how GetCargoPhotoChangeStr writes
        /// empty slots. A reference returns the referenced slot's stored thumb with a null photo.
        /// </summary>
        public static void ApplyCargoPhotoChangeStr(MireVel.Models.Bd2Api.Docket docket, int index, out string thumbStr, out string photoStr)
        {
            thumbStr = docket.CargoThumbs[index];
            photoStr = null;

            if (docket.CargoPhotoChanges == null)
                return; // no change
            var change = docket.CargoPhotoChanges[index];
            if (change == null)
            {
                thumbStr = null;    // delete entry
                return;
            }

            const int slotCount = Docket.CargoPhotoCount;
            // A change string of at most one character that parses as an integer is a reference to
            // an existing slot. With slotCount = 4, Math.Log10(4) is about 0.602, which rounds up
            // to 1. So "2" is a reference, while a "thumb,photo" pair is always longer and falls
            // through to the split below.
            if (change.Length <= Math.Ceiling(Math.Log10(slotCount)) && int.TryParse(change, out int refIndex)) // reference existing entry
            {
                thumbStr = docket.CargoThumbs[refIndex];
                return;
            }

            // A new entry, split into its base64 thumbnail and base64 photo.
            var parts = change.Split(',');
            thumbStr = parts[0];
            photoStr = parts[1];
        }

        /// <summary>
        /// The commands stay null until this runs. When only one kind of photo is allowed and that
        /// slot is still empty, the camera opens at once. When both kinds are allowed, the user
        /// chooses.
        /// </summary>
        public async Task OnManagePhotosAppearingAsync()
        {
            StartValidating();
            DocketVmStore.Instance.PropertyChanged += OnDocketVmStorePropertyChanged;
            RunVmStore.Instance.PropertyChanged += OnRunVmStorePropertyChanged;

            CloseCommand = new DebouncedCommand(() => CloseAsync());
            BeginSaveCommand = new DebouncedCommand(() => DoBeginSaveAsync());
            CancelCommand = new DebouncedCommand(() => DoCancelAsync());
            UpdatePaperPhotoCommand = new DebouncedCommand(() => DoUpdatePaperPhotoAsync());
            UpdateCargoPhoto0Command = new DebouncedCommand(() => DoUpdateCargoPhotoAsync(0));
            UpdateCargoPhoto1Command = new DebouncedCommand(() => DoUpdateCargoPhotoAsync(1));
            UpdateCargoPhoto2Command = new DebouncedCommand(() => DoUpdateCargoPhotoAsync(2));
            UpdateCargoPhoto3Command = new DebouncedCommand(() => DoUpdateCargoPhotoAsync(3));

            if (IsPaperPhotoVisible && !AreCargoPhotosVisible && _paperThumb == null)
                await DoUpdatePaperPhotoAsync();
            else if (!IsPaperPhotoVisible && AreCargoPhotosVisible && _cargoThumbs[0] == null)
                await DoUpdateCargoPhotoAsync(0);
        }

        /// <summary>
        /// Mirrors OnManagePhotosAppearingAsync. Handlers left attached would keep this instance
        /// reachable from the singletons and would keep cancelling shell navigation.
        /// </summary>
        public void OnManagePhotosDisappearing()
        {
            StopValidating();
            DocketVmStore.Instance.PropertyChanged -= OnDocketVmStorePropertyChanged;
            RunVmStore.Instance.PropertyChanged -= OnRunVmStorePropertyChanged;

            CloseCommand = null;
            BeginSaveCommand = null;
            CancelCommand = null;
            UpdatePaperPhotoCommand = null;
            UpdateCargoPhoto0Command = null;
            UpdateCargoPhoto1Command = null;
            UpdateCargoPhoto2Command = null;
            UpdateCargoPhoto3Command = null;
        }

        /// <summary>
        /// Hooks shell navigation so that leaving with unsaved edits becomes a save. StopValidating
        /// must run before any navigation this class starts itself, or OnShellNavigating would
        /// cancel it.
        /// </summary>
        public void StartValidating()
        {
            AppShell.Instance.Navigating += OnShellNavigating;
        }

        public void StopValidating()
        {
            AppShell.Instance.Navigating -= OnShellNavigating;
        }

        /// <summary>
        /// The check runs on the main thread because it shows an alert and navigates. A docket
        /// whose Id is Guid.Empty skips the check. The page is popped without writing the local
        /// edits.
        /// </summary>
        private void OnDocketVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!GlobalVm.Instance.IsLoggedIn)
                return;
            if (!e.PropertyName.DyIsEmptyOrEquals("VmCollection"))
                return;
            App.BeginInvokeOnMainThread(async () =>
            {
                if (_docketVm.Docket.Id != Guid.Empty && !DocketVmStore.Vms.Contains(_docketVm))
                {
                    StopValidating(); // stop validating to prevent OnShellNavigating from being called
                    await DisplayAlertAsync("Warning", "This Docket has been removed.", "Ok");
                    await PopAsync();
                }
            });
        }

        /// <summary>
        /// When the docket's run is no longer among the visible runs, the page pops to the root,
        /// again without writing the local edits.
        /// </summary>
        private void OnRunVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!GlobalVm.Instance.IsLoggedIn)
                return;
            if (!e.PropertyName.DyIsEmptyOrEquals("VmCollection"))
                return;
            App.BeginInvokeOnMainThread(async () =>
            {
                if (!RunVmStore.VisibleVms.Contains(_docketVm.RunVm))
                {
                    StopValidating(); // stop validating to prevent OnShellNavigating from being called
                    await DisplayAlertAsync("Warning", "This Run has been removed.", "Ok");
                    await PopToRootAsync();
                }
            });
        }

        /// <summary>
        /// With unsaved edits, the navigation is cancelled and a save-and-close is queued on the
        /// main thread. That close calls StopValidating first, so its own pop passes through. The
        /// page goes back one level instead of continuing to the cancelled target.
        /// </summary>
        private void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
        {
            if (!GlobalVm.Instance.IsLoggedIn)
                return;
            if (!HasChanges())
                return;
            App.BeginInvokeOnMainThread(async () => await DoBeginSaveAsync());
            e.Cancel();
        }

        /// <summary>
        /// Writes the change strings and then schedules the upsert. UpdateModel must come first so
        /// that the upsert carries them.
        /// </summary>
        public void Save()
        {
            UpdateModel();
            _docketVm.ScheduleUpsert();
        }

        /// <summary>
        /// StopValidating comes before PopAsync so OnShellNavigating does not intercept this pop.
        /// </summary>
        private Task CloseAsync()
        {
            StopValidating();
            return PopAsync();
        }

        private Task DoBeginSaveAsync()
        {
            return DoCommitSaveAndCloseAsync();
        }

        private Task DoCommitSaveAndCloseAsync()
        {
            Save();
            return CloseAsync();
        }

        /// <summary>
        /// With edits, the page closes only if the user confirms. The local copies are then
        /// dropped, because nothing was written to the docket.
        /// </summary>
        private async Task DoCancelAsync()
        {
            if (!HasChanges()) // if nothing changed, assume Cancel means Close
            {
                await CloseAsync();
                return;
            }
            if (await DisplayAlertAsync("Confirm", "You have unsaved changes. Do you want to abandon them?", "Yes", "No"))
                    await CloseAsync();
        }

        /// <summary>
        /// Tapping a filled paper slot offers Retake or Delete. Choosing Cancel or dismissing the
        /// sheet changes nothing.
        /// </summary>
        private async Task DoUpdatePaperPhotoAsync()
        {
            if (AreSubmitted)
                return;
            if (_paperThumb == null)
            {
                await TakePaperPhotoAsync();
                return;
            }
            var response = await DisplayActionSheetAsync(null, "Cancel", null, "Retake", "Delete");
            switch (response)
            {
                case "Retake":
                    await TakePaperPhotoAsync();
                    break;
                case "Delete":
                    _paperThumbStr = null;
                    _paperPhotoStr = null;
                    _paperThumb = null;
                    UpdatePhotos();
                    break;
            }
        }

        /// <summary>
        /// Deleting a cargo photo leaves a gap that UpdatePhotos closes, so later photos shift down
        /// one slot.
        /// </summary>
        private async Task DoUpdateCargoPhotoAsync(int index)
        {
            if (AreSubmitted)
                return;
            if (_cargoThumbs[index] == null)
            {
                await TakeCargoPhotoAsync(index);
                return;
            }
            var response = await DisplayActionSheetAsync(null, "Cancel", null, "Retake", "Delete");
            switch (response)
            {
                case "Retake":
                    await TakeCargoPhotoAsync(index);
                    break;
                case "Delete":
                    _cargoThumbs[index] = null;
                    _cargoThumbStrs[index] = null;
                    _cargoPhotoStrs[index] = null;
                    UpdatePhotos();
                    break;
            }
        }

        /// <summary>
        /// The callback stores the thumbnail bytes and the base64 thumbnail and photo together,
        /// keeping the three paper fields in step.
        /// </summary>
        private Task TakePaperPhotoAsync()
        {
            return TakePhotoAsync((t, p) =>
            {
                _paperThumb = t;
                _paperThumbStr = Convert.ToBase64String(t);
                _paperPhotoStr = Convert.ToBase64String(p);
            });
        }

        /// <summary>
        /// Writes only to the given slot, and UpdatePhotos then compacts so the new photo stays
        /// after any filled slots.
        /// </summary>
        private Task TakeCargoPhotoAsync(int index)
        {
            return TakePhotoAsync((t, p) =>
            {
                _cargoThumbs[index] = t;
                _cargoThumbStrs[index] = Convert.ToBase64String(t);
                _cargoPhotoStrs[index] = Convert.ToBase64String(p);
            });
        }

        /// <summary>
        /// Captures with the camera and makes two JPEGs at PhotoQualityPct. The photo is resized to
        /// PhotoMaxDimensionPx, and the thumbnail is resized from that photo to
        /// ThumbnailMaxDimensionPx. onComplete receives the thumbnail bytes first and the photo
        /// bytes second. When no photo comes back, the state is untouched and nothing is refreshed.
        /// </summary>
        private async Task TakePhotoAsync(Action<byte[], byte[]> onComplete)
        {
            // The numbered checkpoints mark each stage, so the last one logged shows how far a
            // capture got.
            Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 1");
            IsBusy = true;
            try
            {
                var imageProcessor = DependencyService.Get<IImageProcessor>();
                if (imageProcessor == null || !MediaPicker.IsCaptureSupported)
                {
                    App.DisplayErrorAlert("Taking photos is not supported on this device");
                    return;
                }

                Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 2");

                var result = await GlobalVm.Instance.WithoutFlushOnSleepAsync(() =>
                {
                    Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 2.1");
                    var capture = MediaPicker.CapturePhotoAsync();
                    Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 2.2");
                    return capture;
                }, true);

                if (result != null)
                {
                    Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 3");
                    using (var stream = await result.OpenReadAsync())
                    {
                        Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 4");
                        using (var photo =
                               imageProcessor.ResizeJpeg(stream,
                                   AppSettings.Instance.PhotoMaxDimensionPx,
                                   AppSettings.Instance.PhotoQualityPct))
                        {
                            Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 5");
                            using (var thumb =
                                   imageProcessor.ResizeJpeg(photo,
                                       AppSettings.Instance.ThumbnailMaxDimensionPx,
                                       AppSettings.Instance.PhotoQualityPct))
                            {
                                Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 6");
                                // Both byte arrays are taken while their streams are still open,
                                // before the using blocks dispose them.
                                onComplete(thumb.ToArray(), photo.ToArray());
                            }

                            Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 7");
                        }

                        Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 8");
                    }

                    Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 9");
                    UpdatePhotos();
                }
            }
            finally
            {
                IsBusy = false;
            }
            Log.SetCheckpoint(GetType().Name + ".TakePhotoAsync() 10");
        }

        /// <summary>
        /// OrderBy is a stable sort on whether the thumb is empty, so filled slots move to the
        /// front in their previous order: [A, null, C, null] becomes [A, C, null, null]. This keeps
        /// the add-button chain valid. Every thumbnail, visibility and add-button property is then
        /// raised, including the paper ones, because paper changes also end here.
        /// </summary>
        private void UpdatePhotos()
        {
            (byte[] t, string ts, string ps)[] slots =
            [
                (_cargoThumbs[0], _cargoThumbStrs[0], _cargoPhotoStrs[0]),
                (_cargoThumbs[1], _cargoThumbStrs[1], _cargoPhotoStrs[1]),
                (_cargoThumbs[2], _cargoThumbStrs[2], _cargoPhotoStrs[2]),
                (_cargoThumbs[3], _cargoThumbStrs[3], _cargoPhotoStrs[3])
            ];
            slots = slots.OrderBy(a => a.t == null).ToArray();
            for (int i = 0; i < slots.Length; i++)
            {
                _cargoThumbs[i] = slots[i].t;
                _cargoThumbStrs[i] = slots[i].ts;
                _cargoPhotoStrs[i] = slots[i].ps;
            }

            InvokePropertyChanged(nameof(PaperThumbSource));
            InvokePropertyChanged(nameof(CargoThumb0Source));
            InvokePropertyChanged(nameof(CargoThumb1Source));
            InvokePropertyChanged(nameof(CargoThumb2Source));
            InvokePropertyChanged(nameof(CargoThumb3Source));
            InvokePropertyChanged(nameof(IsPaperThumbVisible));
            InvokePropertyChanged(nameof(IsCargoThumb0Visible));
            InvokePropertyChanged(nameof(IsCargoThumb1Visible));
            InvokePropertyChanged(nameof(IsCargoThumb2Visible));
            InvokePropertyChanged(nameof(IsCargoThumb3Visible));
            InvokePropertyChanged(nameof(IsAddPaperPhotoButtonVisible));
            InvokePropertyChanged(nameof(IsAddCargoPhoto0ButtonVisible));
            InvokePropertyChanged(nameof(IsAddCargoPhoto1ButtonVisible));
            InvokePropertyChanged(nameof(IsAddCargoPhoto2ButtonVisible));
            InvokePropertyChanged(nameof(IsAddCargoPhoto3ButtonVisible));
        }
    }
}
