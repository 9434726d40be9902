/*
 * Describes and checks one password rule against a ChangePasswordVm. The chosen rule selects both
 * the description text and the check. UpdatePropertiesChanged re-raises the bound properties so
 * the UI reads IsMet, symbol, style and text again after the password changes.
 */
using System;
using System.Linq;
using System.Text;
using MireVel.Models;
using MireVel.Models.Bd2Api;
using Microsoft.Maui.Controls;

namespace MireVel.ViewModels;

public class RuleVm : VmBase
{
	/// <summary>
	/// Static, so the requirements are shared by every RuleVm, and setting Requirements through any
	/// instance changes them for all.
	/// </summary>
	static PasswordRequirement _requirements;
	public RuleVm( ChangePasswordVm resetPasswordVm, PasswordRequirement requirements, KnownCharacterRules rules)
	{
		Requirements = requirements;
		CharacterRule = rules;
		ResetPasswordVm = resetPasswordVm;
	}
	
	public enum KnownCharacterRules
	{
		LowerCase,
		Uppercase,
		Number,
		Special,
		Identical
	}

	public PasswordRequirement Requirements
	{
		get { return _requirements; } set { _requirements = value;  } 
	}

	public ChangePasswordVm ResetPasswordVm { get; private set; }
	public KnownCharacterRules CharacterRule { get; }

	public string Description => GenerateDescription();
	public string Symbol => IsMet ? "\uf058" : "\uf057";
	public Style LabelStyle => IsMet ? 
		(Style)Application.Current!.Resources["successLabelStyle"]: 
		(Style)Application.Current!.Resources["errorLabelStyle"];
	public bool IsMet => CheckRule();
	

	/// <summary>
	/// These computed properties raise no change notice by themselves, so this raises one for each
	/// property that depends on the password or the requirements.
	/// </summary>
	public void UpdatePropertiesChanged()
	{
		InvokePropertyChanged(nameof(IsMet));
		InvokePropertyChanged(nameof(LabelStyle));
		InvokePropertyChanged(nameof(Description));
		InvokePropertyChanged(nameof(Symbol));
	}
	private string GenerateDescription() => CharacterRule switch
	{
		KnownCharacterRules.LowerCase   => GeneratePasswordRule(Requirements.LowerCaseCount, "lower case letter"),
		KnownCharacterRules.Uppercase   => GeneratePasswordRule(Requirements.UpperCaseCount, "upper case letter"),
		KnownCharacterRules.Number      => GeneratePasswordRule(Requirements.DigitCount, "number"),
		KnownCharacterRules.Special     => GeneratePasswordRule(Requirements.SymbolCount, "symbol"),
		KnownCharacterRules.Identical   => "Confirm password must match",
		_ => throw new Exception("Unknown CharacterRule")
	};
	/// <summary>
	/// A null NewPassword makes the lifted comparison (null &gt;= n) false, so every count rule is
	/// unmet until a password exists, even when the required count is 0. For example, "aB1!" with
	/// DigitCount 1 counts 1 digit, and 1 &gt;= 1 is met. Identical also needs a non-empty
	/// password.
	/// </summary>
	private bool CheckRule() => CharacterRule switch
	{
		KnownCharacterRules.LowerCase   => ResetPasswordVm.NewPassword?.Count(char.IsLower) >= Requirements.LowerCaseCount,
		KnownCharacterRules.Uppercase   => ResetPasswordVm.NewPassword?.Count(char.IsUpper) >= Requirements.UpperCaseCount,
		KnownCharacterRules.Number      => ResetPasswordVm.NewPassword?.Count(char.IsNumber) >= Requirements.DigitCount,
		KnownCharacterRules.Special     => ResetPasswordVm.NewPassword?.Count(a => char.IsSymbol(a) || char.IsPunctuation(a)) >= Requirements.SymbolCount,
		KnownCharacterRules.Identical   => !string.IsNullOrEmpty(ResetPasswordVm.NewPassword) && ResetPasswordVm.NewPassword == ResetPasswordVm.ConfirmNewPassword,
		_ => false
	};
	
	/// <summary>
	/// Adds "s" only when the count is above one: (1, "number") gives "1 number" and (3, "number")
	/// gives "3 numbers", while 0 stays singular.
	/// </summary>
	private static string GeneratePasswordRule(int number, string ruleDescription)
	{
		var str = new StringBuilder();
		str.Append($"{number} {ruleDescription}");
		if (number > 1)
			str.Insert(str.Length, "s");

		return str.ToString();
	}
}
