/*
 * Holds a barcode format and value for binding, and a close command that pops the modal page. The
 * command exists only between OnAppearing and OnDisappearing and is null outside that window.
 */
using System.Windows.Input;

using ZXing.Net.Maui;

namespace MireVel.ViewModels {
public class BarcodeVm : VmBase {

   public ICommand CloseCommand {
      get => _closeCommand;
      private set => SetProperty(ref _closeCommand, value);
   }

   public BarcodeFormat Format {
      get => _format;
      set => SetProperty(ref _format, value);
   }

   public string Value {
      get => _value;
      set => SetProperty(ref _value, value);
   }

   #region -- Methods --

   public void OnAppearing() {
      CloseCommand = new DebouncedCommand(
            execute: () => PopModalAsync()
         );
   }

   public void OnDisappearing() {
      CloseCommand = null;
   }

   #endregion

   ICommand _closeCommand;

   BarcodeFormat _format;

   string _value;

}

}
