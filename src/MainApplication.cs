/*
 * Android entry point for the MAUI app: the constructor registers the Android implementations of
 * the shared service interfaces with DependencyService, and CreateMauiApp hands startup to
 * MauiProgram.
 */
using System;

using Android.App;
using Android.Runtime;
using MireVel.Droid;
using MireVel.Droid.DependencyImpls;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace MireVel
{
    [Application]
    public class MainApplication : MauiApplication
    {
        /// <summary>
        /// The Android runtime calls this handle-and-ownership constructor to create the managed
        /// application object, so the registrations are made before CreateMauiApp builds the app.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
            DependencyService.Register<MireVel.AppStore.IAppStoreLinker, MireVel.Droid.DependencyImpls.AppStoreLinker>();
            DependencyService.Register<MireVel.Notifications.IFirebaseService, MireVel.Droid.DependencyImpls.FirebaseNotificationService>();
            DependencyService.Register<MireVel.ImageProcessing.IImageProcessor, MireVel.Droid.DependencyImpls.ImageProcessor>();
            DependencyService.Register<MireVel.Memory.IMemoryInfoGetter, MireVel.Droid.DependencyImpls.MemoryInfoGetter>();
            DependencyService.Register<MireVel.NFC.INfcReader, MireVel.Droid.DependencyImpls.NfcReader>();
            // The same FirebaseNotificationService class is registered for both notification
            // interfaces.
            DependencyService.Register<MireVel.Notifications.INotificationService, MireVel.Droid.DependencyImpls.FirebaseNotificationService>();
            DependencyService.Register<IPlatformLogger, MireVel.Droid.DependencyImpls.PlatformLogger>();
            DependencyService.Register<MireVel.DataTemplateSelectors.IPlatformSpecifics, MireVel.Droid.DependencyImpls.PlatformSpecifics>();
            DependencyService.Register<MireVel.Wifi.IWifiConnector, MireVel.Droid.DependencyImpls.WifiConnector>();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
