/*
 * Drives a two-step set-password flow shown in popups, either a reset with a one-time code or a
 * change with the current password, chosen by the constructor flag. The continue step sends the
 * code or current password through GlobalVm. On OK it stores an authorization key, builds rule
 * items from the returned requirement, shows the commit popup and clears the first popup. The
 * commit step checks the new password locally, then sends it with the stored key. On success it
 * clears both popups, shows an alert, and either pops the modal or logs out. Popup visibility and
 * the stored keys are static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;

using Microsoft.Maui.Controls;

using SelectableItems = System.Collections.Generic.IEnumerable<MireVel.ViewModels.RuleVm>;

namespace MireVel.ViewModels {

public class ChangePasswordVm : VmBase {

   public ChangePasswordVm(
         bool isResettingPassword
   ) {
      IsResettingPassword = isResettingPassword;
      // The flow always opens on the authorize popup, and never on a commit popup that an
      // earlier page left open.
      IsSetPasswordInitialPopupVisible = true;
      IsSetPasswordCommitPopupVisible = false;
   }

   public ICommand ContinueSetPasswordCommand {
      get => _continueSetPasswordCommand;
      private set => SetProperty( ref _continueSetPasswordCommand, value );
   }
   ICommand _continueSetPasswordCommand;

   public ICommand CommitSetPasswordCommand {
      get => _commitSetPasswordCommand;
      private set => SetProperty( ref _commitSetPasswordCommand, value );
   }
   ICommand _commitSetPasswordCommand;

   public ICommand CancelSetPasswordCommand {
      get => _cancelSetPasswordCommand;
      private set => SetProperty( ref _cancelSetPasswordCommand, value );
   }
   ICommand _cancelSetPasswordCommand;

   public bool IsResettingPassword { get; }

   // Supporting the xml.
   public string TenantCode => SecureSettingsVm.Instance.TenantCode;

   // Supporting the xml.
   public string Username
      => Login.GetUsername( SecureSettingsVm.Instance.UsernameAndClusterAlias );

   /// <summary>
   /// A reset asks for the one-time code and a change asks for the current password, so exactly one
   /// of the two entries is shown.
   /// </summary>
   public bool ShowOneTimePassword => IsResettingPassword;

   public bool ShowCurrentPassword => !ShowOneTimePassword;

   public bool IsSetupTagPopupVisible { get; private set; }

   public SelectableItems Items {
      get => _items;
      private set => SetProperty( ref _items, value );
   }

   #region -- Methods --

   /// <summary>
   /// Commands are created here and nulled in OnDisappearing, so bindings act only while the page
   /// is shown. Each one is a DebouncedCommand around one of the Do...Async handlers.
   /// </summary>
   public void OnAppearing() {
      ContinueSetPasswordCommand = new DebouncedCommand(
            execute: () => DoContinueSetPasswordAsync()
         );
      CommitSetPasswordCommand = new DebouncedCommand(
            execute: () => DoCommitSetPasswordAsync()
         );
      CancelSetPasswordCommand = new DebouncedCommand(
            execute: () => DoCancelSetPasswordAsync()
         );
   }

   /// <summary>
   /// Wipes entered passwords, both stored keys and errors before dropping the commands, so nothing
   /// typed survives leaving the page.
   /// </summary>
   public void OnDisappearing() {
      ClearContinueSetPasswordPopup();
      ClearCommitSetPasswordPopup();
      ContinueSetPasswordCommand = null;
      CommitSetPasswordCommand = null;
      CancelSetPasswordCommand = null;
   }

   #endregion
   #region -- Set Password Popup --
   #region -- Rules --

   public bool IsSetPasswordInitialPopupVisible {
      get => _IsSetPasswordInitialPopupVisible;
      set => SetProperty( ref _IsSetPasswordInitialPopupVisible, value );
   }
   /// <summary>
   /// Both visibility flags are static and shared by every instance of this view model, which is
   /// why the constructor resets them.
   /// </summary>
   static bool _IsSetPasswordInitialPopupVisible;

   public bool IsSetPasswordCommitPopupVisible {
      get => _IsSetPasswordCommitVisible;
      set => SetProperty( ref _IsSetPasswordCommitVisible, value );
   }
   static bool _IsSetPasswordCommitVisible;

   /// <summary>
   /// Raises only IsBusyAtAll, the public combined flag, because this property is private.
   /// </summary>
   bool IsChangingPassword {
      get => _isChangingPassword;
      set {
         _isChangingPassword = value;
         InvokePropertyChanged( nameof(IsBusyAtAll) );
      }
   }
   bool _isChangingPassword;

   /// <summary>
   /// The one time password used while reseting the password.
   /// </summary>
   public string OneTimePassword {
      get => _oneTimePassword;
      set => SetProperty( ref _oneTimePassword, value );
   }
   string _oneTimePassword;

   /// <summary>
   /// The current password to use when changing the password.
   /// </summary>
   public string CurrentPassword {
      get => _currentPassword;
      set => SetProperty( ref _currentPassword, value );
   }
   string _currentPassword;

   /// <summary>
   /// The first entry of the 'new' password.
   /// </summary>
   public string NewPassword {
      get => _newPassword;
      // Tells every rule item to refresh, since each was built with a reference to this view
      // model. Before CreateRules runs, Items is the empty array and the loop does nothing.
      set {
         SetProperty( ref _newPassword, value );
         Items.ForEach( a => a.UpdatePropertiesChanged() );
      }
   }
   string _newPassword;

   /// <summary>
   /// The secondary confirmation of the new password.
   /// </summary>
   public string ConfirmNewPassword {
      get => _confirmNewPassword;
      // Refreshes the rules here too, so they update on edits to either entry.
      set {
         SetProperty( ref _confirmNewPassword, value );
         Items.ForEach( a => a.UpdatePropertiesChanged() );
      }
   }
   string _confirmNewPassword;


   bool IsBusy {
      get => _isBusy;
      set { _isBusy = value; InvokePropertyChanged( nameof(IsBusyAtAll) ); }
   }
   bool _isBusy;
   /// <summary>
   /// Key returned by a successful reset continue step and sent with the reset commit. It is nulled
   /// by ClearCommitSetPasswordPopup and after a successful commit.
   /// </summary>
   static string _AuthorizedPasswordResetKey;
   /// <summary>
   /// For a change, the key is the current password itself. It is held from the continue step until
   /// the commit sends it as the old password.
   /// </summary>
   static string _AuthorizedPasswordChangeKey;

   // If any of the resetting or changing password tasks are busy.
   public bool IsBusyAtAll => IsBusy || IsChangingPassword;

   /// <summary>
   /// Reset users are told a code was sent, and change users are asked for their current password.
   /// </summary>
   string SetPasswordContinueMessage {
      get {
         if( !IsResettingPassword )
            return "Enter your current" + '\n' + "password to continue.";

         return "A confirmation code has been sent to you. Enter it below to continue." + '\n'
            + " If you do not receive a code please contact your dispatcher.";
      }
   }

   /// <summary>
   /// A non-blank error replaces the prompt. The style getter below uses the same test, so text and
   /// style switch together.
   /// </summary>
   public string SetPasswordContinueMessageLabelText {
      get {
         if( !string.IsNullOrWhiteSpace( SetPasswordContinueError ) )
            return SetPasswordContinueError;

         return SetPasswordContinueMessage;
      }
   }

   /// <summary>
   /// Null when there is no error, which leaves the label on its default style.
   /// </summary>
   public Style SetPasswordContinueMessageLabelStyle {
      get {
         if( !string.IsNullOrWhiteSpace( SetPasswordContinueError ) )
            return ( Style )Application.Current.Resources[ "errorLabelStyle" ];

         return null;
      }
   }

   public string SetPasswordCommitMessageLabelText {
      get {
         if( !string.IsNullOrWhiteSpace( SetPasswordCommitError ) )
            return SetPasswordCommitError;

         return "Please enter your new password." + '\n' + "It must contain at least:";
      }
   }

   public Style SetPasswordCommitMessageLabelStyle {
      get {
         if( !string.IsNullOrWhiteSpace( SetPasswordCommitError ) )
            return ( Style )Application.Current.Resources[ "errorLabelStyle" ];

         return null;
      }
   }

   /// <summary>
   /// Raises change events for the derived label text and style, because those getters read this
   /// value and have no setters of their own.
   /// </summary>
   public string SetPasswordContinueError {
      get => _setPasswordAuthorizeError;
      private set {
         _setPasswordAuthorizeError = value;
         InvokePropertyChanged( nameof(SetPasswordContinueMessageLabelText) );
         InvokePropertyChanged( nameof(SetPasswordContinueMessageLabelStyle) );
      }
   }
   string _setPasswordAuthorizeError;

   public string SetPasswordCommitError {
      get => _resetPasswordCommitError;
      private set {
         _resetPasswordCommitError = value;
         InvokePropertyChanged( nameof(SetPasswordCommitMessageLabelText) );
         InvokePropertyChanged( nameof(SetPasswordCommitMessageLabelStyle) );
      }
   }
   string _resetPasswordCommitError;

   SelectableItems _items = Array.Empty<RuleVm>();

   async Task DoContinueSetPasswordAsync() {
      IsChangingPassword = true;
      SetPasswordContinueError = null;
      if( IsResettingPassword )
         await DoContinueResetPasswordAsync();
      else
         await DoContinueChangePasswordAsync();

      IsChangingPassword = false;
   }

   /// <summary>
   /// Checks run in order, and the first failure sets the commit error and returns without a server
   /// call: blank new password, blank confirmation, mismatch, then any unmet rule. For example, new
   /// 'abc' with confirmation 'abd' stops at the mismatch message. The busy flag is set only after
   /// every check passes.
   /// </summary>
   async Task DoCommitSetPasswordAsync() {
      if( string.IsNullOrWhiteSpace( NewPassword ) ) {
         SetPasswordCommitError = "Please enter your new password.";
         return;
      }

      if( string.IsNullOrWhiteSpace( ConfirmNewPassword ) ) {
         SetPasswordCommitError = "Please confirm your new password.";
         return;
      }

      if( ConfirmNewPassword != NewPassword ) {
         SetPasswordCommitError = "Confirmation does not match new" + '\n' + "password. Please check it.";
         return;
      }
      if( Items.Any( a => !a.IsMet ) ) {
         SetPasswordCommitError = "New password does not meet the requirements";
         return;
      }

      IsChangingPassword = true;
      if( IsResettingPassword )
         await DoCommitResetPasswordAsync();
      else
         await DoCommitChangePasswordAsync();

      IsChangingPassword = false;
   }

   /// <summary>
   /// Clearing both popups also wipes the entered passwords and stored keys before the modal page
   /// is popped.
   /// </summary>
   Task DoCancelSetPasswordAsync() {
      HideChangePasswordPopups();
      return PopModalAsync();
   }

   /// <summary>
   /// On OK, the returned authentication key is kept for the commit step, and rules are built from
   /// the returned requirement. The continue popup is then hidden, which clears the entered code.
   /// Otherwise the popup stays open and shows a mapped error.
   /// </summary>
   async Task DoContinueResetPasswordAsync() {
      ResetPasswordContinue request = new() {
         TenantCode = SecureSettingsVm.Instance.TenantCode,
         UsernameAndClusterAlias = SecureSettingsVm.Instance.UsernameAndClusterAlias,
         OneTimePassword = OneTimePassword,
      };

      // Only the tenant and username-with-cluster are logged, not the one-time password.
      Log.Info( $"Continuing password reset. Tenant='{request.TenantCode}' Unca='{request.UsernameAndClusterAlias}'" );
      ContinueResetPasswordResult result = await GlobalVm.Instance.ContinueResetPasswordAsync( request );
      if( result.Code == ContinueResetPasswordResult.Codes.OK ) {
         _AuthorizedPasswordResetKey = result.PasswordRequirement.AuthenticationKey;
         IsSetPasswordCommitPopupVisible = true;
         CreateRules( result.PasswordRequirement );
         HideChangePasswordContinuePopup();
      }
      else
         SetPasswordContinueError = GetContinueResetPasswordError( result );
   }

   async Task DoCommitResetPasswordAsync() {
      // Already checked in DoCommitSetPassword: string.IsNullOrWhiteSpace( NewPassword )
      SetPasswordCommitError = null;
      ResetPasswordCommit request = new() {
         TenantCode = SecureSettingsVm.Instance.TenantCode,
         UsernameAndClusterAlias = SecureSettingsVm.Instance.UsernameAndClusterAlias,
         NewPassword = NewPassword,
         AuthenticationKey = _AuthorizedPasswordResetKey,
      };

      Log.Info( $"Committing password reset. Tenant='{request.TenantCode}' Unca='{request.UsernameAndClusterAlias}'" );
      CommitResetPasswordResult result = await GlobalVm.Instance.CommitResetPasswordAsync( request );
      if( result.Code == CommitResetPasswordResult.Codes.OK ) {
         // Clear other popup now, since it includes some of the same info and it would look weird
         // for a moment.
         HideChangePasswordPopups();
         await DisplayAlertAsync( "Success", "Your password was reset successfully! Please log in to continue.", "Ok" );

         // Popping back to the TenantBlankCreation page worked pretty well. Previously, we were
         // *Replacing* the login page such that there would be an issue with the auto logging in
         // and, if login failed, there would not be a login page to back up to.
         await PopModalAsync();

         _AuthorizedPasswordResetKey = null;
      }
      else
         SetPasswordCommitError = GetCommitResetPasswordError( result );
   }

   /// <summary>
   /// Expiry has its own text. A FAILED code with a non-blank server error embeds that error: Error
   /// 'is invalid' gives 'Password reset code is invalid.' followed by a retry line. Any other code
   /// falls back to the generic message.
   /// </summary>
   string GetContinueResetPasswordError(
         ContinueResetPasswordResult result
   ) {
      if( result.Code == ContinueResetPasswordResult.Codes.FAILED_EXPIRED )
         return "Your password reset code has expired. Please try again.";

      if( ( result.Code == ContinueResetPasswordResult.Codes.FAILED ) && !string.IsNullOrWhiteSpace( result.Error ) )
         return "Password reset code " + result.Error + ".\nPlease try again.";

      return "Unable to reset your password.\nPlease try again or contact your dispatcher.";
   }

   /// <summary>
   /// Same mapping for the commit step, with the server error prefixed by 'New password'. An
   /// expired code tells the user to cancel and try again.
   /// </summary>
   string GetCommitResetPasswordError(
         CommitResetPasswordResult result
   ) {
      if( result.Code == CommitResetPasswordResult.Codes.FAILED_EXPIRED )
         return "Your password reset code has expired. Hit cancel and try again";

      if( ( result.Code == CommitResetPasswordResult.Codes.FAILED ) && !string.IsNullOrWhiteSpace( result.Error ) )
         return "New password " + result.Error + ".\nPlease try again.";

      return "Unable to reset your password.\nPlease try again or contact your dispatcher.";
   }

   /// <summary>
   /// Validates the current password with the server. On OK the password itself becomes the change
   /// key, and rules come from the returned requirement. On failure only UNAUTHORIZED gets a
   /// specific message.
   /// </summary>
   async Task DoContinueChangePasswordAsync() {
      Log.Info( $"Begin update password. Tenant='{TenantCode}' Username='{Username}'" );
      ValidateUserCredentialResult result = await GlobalVm.Instance.ValidateUserCredential( CurrentPassword );
      if( result.Code == ValidateUserCredentialResult.Codes.OK ) {
         _AuthorizedPasswordChangeKey = CurrentPassword;
         IsSetPasswordCommitPopupVisible = true;
         CreateRules( result.PasswordRequirement );
         HideChangePasswordContinuePopup();
      }
      else
         SetPasswordContinueError = GetContinueChangePasswordError( result );
   }

   /// <summary>
   /// Sends the stored current password as the old password along with the new one. On OK it clears
   /// the popups, shows an alert, then logs out and shows the login page. Otherwise the commit
   /// popup shows the mapped error.
   /// </summary>
   async Task DoCommitChangePasswordAsync() {
      // Already checked in DoCommitSetPassword: string.IsNullOrWhiteSpace( NewPassword )
      SetPasswordCommitError = null;
      SetPasswordResult result = await GlobalVm.Instance.SetPasswordAsync(
            password: _AuthorizedPasswordChangeKey,
            newPassword: NewPassword
         );
      if( result.Code == SetPasswordResult.Codes.OK ) {
         // Clear other popup now, since it includes some of the same info and
         // it would look weird for a moment.
         // Then clear all password storage.
         HideChangePasswordPopups();

         // Tell the user they need to log back in.
         await DisplayAlertAsync( "Success", "Your password was changed successfully! Please log back in to continue.", "Ok" );
         await GlobalVm.Instance.LogOutAndShowLogInPageAsync( "User changed password" );

         _AuthorizedPasswordChangeKey = null;
      }
      else
         SetPasswordCommitError = GetCommitChangePasswordError( result );
   }

   string GetContinueChangePasswordError(
         ValidateUserCredentialResult result
   ) {
      if( result.Code == ValidateUserCredentialResult.Codes.UNAUTHORIZED )
         return "Your current password was incorrect.\nPlease try again.";

      return "Unable to change your password.\nPlease try again or contact your dispatcher.";
   }

   /// <summary>
   /// Only a BAD_REQUEST with a non-blank server error yields a specific message. Every other
   /// failure gets the generic one.
   /// </summary>
   string GetCommitChangePasswordError(
         SetPasswordResult result
   ) {
      if( ( result.Code == SetPasswordResult.Codes.BAD_REQUEST ) && !string.IsNullOrWhiteSpace( result.Error ) )
         return "New password " + result.Error + ".\nPlease try again.";

      return "An error occurred.\nPlease try again.";
   }

   void ClearContinueSetPasswordPopup() {
      OneTimePassword = null;
      CurrentPassword = null;
      SetPasswordContinueError = null;
   }

   /// <summary>
   /// Also nulls both stored authorization keys, not only the entry fields.
   /// </summary>
   void ClearCommitSetPasswordPopup() {
      NewPassword = null;
      ConfirmNewPassword = null;
      _AuthorizedPasswordResetKey = null;
      _AuthorizedPasswordChangeKey = null;
      SetPasswordCommitError = null;
   }

   /// <summary>
   /// Hides the continue set password popup and gets rid of entry data.
   /// </summary>
   void HideChangePasswordContinuePopup() {
      ClearContinueSetPasswordPopup();
      IsSetPasswordInitialPopupVisible = false;
   }

   /// <summary>
   /// Hides the commit set password popup and gets rid of entry data.
   /// </summary>
   void HideChangePasswordCommitPopup() {
      ClearCommitSetPasswordPopup();
      IsSetPasswordCommitPopupVisible = false;

      // For some reason, if we don't hide and then make visible again, then
      // we can't tap on the other textbox. It's case sensitive and only seems
      // to happen while resetting password. I don't know why.
      IsSetPasswordInitialPopupVisible = true;
   }

   /// <summary>
   /// The commit popup is hidden first, which sets the initial popup visible. The continue hide
   /// then sets it back to false, so both end hidden. Reversing the order would leave the initial
   /// popup showing.
   /// </summary>
   void HideChangePasswordPopups() {
      HideChangePasswordCommitPopup();
      HideChangePasswordContinuePopup();
   }

   /// <summary>
   /// Adds one rule per character class whose required count is above zero, then always an
   /// Identical rule. A null requirement makes each ?. comparison false, which leaves only
   /// Identical. For example, LowerCaseCount 1, DigitCount 2 and the rest 0 give LowerCase, Number,
   /// Identical.
   /// </summary>
   void CreateRules(
         PasswordRequirement requirements
   ) {
      List<RuleVm> passRequirements = new();
      if( requirements?.LowerCaseCount > 0 )
         passRequirements.Add( new RuleVm( this, requirements, RuleVm.KnownCharacterRules.LowerCase ) );
      if( requirements?.UpperCaseCount > 0 )
         passRequirements.Add( new RuleVm( this, requirements, RuleVm.KnownCharacterRules.Uppercase ) );
      if( requirements?.DigitCount > 0 )
         passRequirements.Add( new RuleVm( this, requirements, RuleVm.KnownCharacterRules.Number ) );
      if( requirements?.SymbolCount > 0 )
         passRequirements.Add( new RuleVm( this, requirements, RuleVm.KnownCharacterRules.Special ) );
      passRequirements.Add( new RuleVm( this, requirements, RuleVm.KnownCharacterRules.Identical ) );
      // Setting Items raises its change notification, so bound views get the new rule set. OfType
      // only wraps the list, since every entry is already a non-null RuleVm.
      Items = passRequirements.OfType<RuleVm>();
   }

   #endregion
   #endregion

}

}
