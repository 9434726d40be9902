/*
 * Exercises the docket screens of runs opened with Runs.Open. Each test checks both the app's view
 * models and, through Runs.Uploaded and Runs.Server, the copy the server stored. Edit and
 * ManagePhotos open an existing docket's form or photos page and wait until its commands are set.
 * Camera writes a single-colour JPEG and hands it to AndroidHost as the next photo, so each photo
 * command that follows receives a known picture. Tests answer the app's alerts in the order the
 * app raises them; a wrong order or text leaves a wait to time out.
 */
using AndroidLauncher;
using MireVel.Pages;
using MireVel.ViewModels;
using MireVel.Views;
using SkiaSharp;
using Xunit;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace MireVel.Tests;

/// <summary>Dockets of the milk run ...15 (M1, M2) and the grapes run ...16 (G1) of truck T104.</summary>
[Collection("app")]
public class DocketTests
{
	/// <summary>
	/// The same view model is returned, because the details page edits the docket view model it was
	/// opened from.
	/// </summary>
	static async Task<DocketVm> Edit(DocketVm docket)
	{
		await UI.Run(() => docket.EditCommand);
		await UI.UntilPage<DocketDetailsPage>();
		await UI.Until(() => docket.BeginSaveCommand != null, "the docket form");
		return docket;
	}

	[Fact]
	public async Task J13_NewDocketPassesTheMilkChecksIsSavedAndTakesItsPlaceOnceNumbered()
	{
		var run = await Runs.Open(15);
		await UI.Run(() => run.DocketsVm.AddCommand);
		var docket = await UI.Vm<DocketDetailsPage, DocketVm>();
		await UI.Until(() => docket.BeginSaveCommand != null, "the docket form");
		await UI.OnMain(() => { docket.PaperNo = "M3"; docket.Quantity = 1500; });
		await UI.Run(() => docket.BeginSaveCommand);
		// The strings come in pairs of prompt text and the button chosen. That is "Yes" to EU/GB
		// eligibility and attached tags, "No" to spillage, and "Ok" to the petcocks notice.
		await Runs.Answer("EU/GB Eligible", "Yes", "tags attached", "Yes", "spillage", "No", "Petcocks", "Ok");
		await UI.UntilPage<RunDetailsPage>();
		// A docket that is saved but not yet numbered is listed first.
		Assert.Same(docket, await UI.OnMain(() => run.DocketsVm.DocketVms.First()));

		await Runs.Uploaded(() => docket.Docket);
		// Once uploaded and given its number, the docket is expected to move to the end of the
		// list.
		await UI.Until(() => run.DocketsVm.DocketVms.Last() == docket, "the numbered docket to move last");
		var stored = await Runs.Server("docket", await UI.OnMain(() => docket.Docket.Id));
		// The "Yes" to EU/GB eligibility is stored by the server as the string "True" under
		// JoValue_EU_ELIG.
		Assert.Equal("True", (string)stored["JoValue_EU_ELIG"]);
		Assert.Equal(await UI.OnMain(() => docket.Docket.ElectronicNo), (long?)stored["ElectronicNo"]);
	}

	[Fact]
	public async Task DocketOverTheSettingsQuantityIsRefusedAndCanBeAbandoned()
	{
		var run = await Runs.Open(15);
		var docket = await Edit(await UI.OnMain(() => run.DocketsVm.DocketVms.First()));
		var quantity = await UI.OnMain(() => docket.Quantity);
		// 100001 is one litre over the 100000 L limit quoted in the refusal.
		await UI.OnMain(() => docket.Quantity = 100001);
		await UI.Run(() => docket.BeginSaveCommand);
		await UI.Answer("Quantity must be 100000 L or lower", "Go Back");
		await UI.Run(() => docket.CancelCommand);
		await UI.Answer("abandon them", "Yes");
		await UI.UntilPage<RunDetailsPage>();
		// Abandoning must restore the typed quantity in the view model as well as leave the model
		// unchanged.
		Assert.Equal(quantity, await UI.OnMain(() => docket.Docket.Quantity));
		Assert.Equal(quantity, await UI.OnMain(() => docket.Quantity));
	}

	[Fact]
	public async Task DeletedDocketLeavesTheRunAndTheServer()
	{
		var run = await Runs.Open(15);
		var docket = await Edit(await UI.OnMain(() => run.DocketsVm.DocketVms.Single(a => a.PaperNo == "M1")));
		await UI.Run(() => docket.DeleteCommand);
		await UI.Answer("delete this Docket", "Yes");
		await UI.UntilPage<RunDetailsPage>();
		Assert.DoesNotContain(docket, await UI.OnMain(() => run.DocketsVm.DocketVms));
		// The id from Runs.Docket(12) is the one the server is expected to log as deleted for M1.
		await UI.Until(() => AppFixture.ServerLines().Contains($"docket {Runs.Docket(12)} deleted"), "the server to delete it", 30);
	}

	[Fact]
	public async Task DocketOfARunWithItsPhotosSubmittedShowsItsWeightReadOnly()
	{
		var run = await Runs.Open(14);
		var docket = await Edit(await UI.OnMain(() => run.DocketsVm.DocketVms.Single()));
		// Run 14's photos are submitted, so its Weight (Kg) entry must be read-only.
		Assert.True(await UI.OnMain(() => UI.Current.GetVisualTreeDescendants().OfType<LabeledEntryView>().Single(a => a.Label == "Weight (Kg)").IsReadOnly));
		await UI.Run(() => docket.CancelCommand);
		await UI.UntilPage<RunDetailsPage>();
	}

	[Fact]
	public async Task WeighingSavesTheKgTypedInTheListWithinTheSettingsAndShowsTheBarcode()
	{
		var run = await Runs.Open(15);
		await Runs.Pick("_SUB_WEIGH");
		await UI.Until(() => UI.Current.GetVisualTreeDescendants().OfType<RunInnerCartageDocketsWeighingViewS>().Any(), "the weighing list");
		// The first Weight (Kg) entry of the weighing list; its BindingContext is the docket view
		// model it saves to.
		var entry = await UI.OnMain(() => UI.Current.GetVisualTreeDescendants().OfType<LabeledEntryView>().First(a => a.Label == "Weight (Kg)")
			.GetVisualTreeDescendants().OfType<Entry>().Single());
		var docket = await UI.OnMain(() => (DocketVm)entry.BindingContext);
		// SendCompleted raises Completed as the keyboard's return key would. 0.5 is below the 1 kg
		// minimum, so it is refused.
		await UI.OnMain(() => { entry.Text = "0.5"; entry.SendCompleted(); });
		await UI.Answer("Weight must be 1 kg or higher", "Go Back");
		await UI.Ready(() => docket.SaveKgCommand);
		await UI.OnMain(() => { entry.Text = "2100"; entry.SendCompleted(); });
		await UI.Until(() => docket.Docket.Kg == 2100, "the weight saved");
		await Runs.Uploaded(() => docket.Docket);
		// The server must hold the 2100 typed in the list, not only the local model.
		Assert.Equal(2100, (int)(await Runs.Server("docket", await UI.OnMain(() => docket.Docket.Id)))["Kg"]);

		await UI.Run(() => docket.ShowBarcodeCommand);
		var page = await UI.UntilPage<BarcodePage>();
		var barcode = await UI.OnMain(() => page.GetVisualTreeDescendants().OfType<BarcodeGeneratorView>().Single());
		// The barcode page shows the paper number as a Code128 barcode.
		Assert.Equal((BarcodeFormat.Code128, docket.PaperNo), await UI.OnMain(() => (barcode.Format, barcode.Value)));
		var vm = (BarcodeVm)await UI.OnMain(() => page.BindingContext);
		await UI.Until(() => vm.CloseCommand != null, "the barcode page");
		await UI.Run(() => vm.CloseCommand);
		await UI.UntilPage<RunDetailsPage>();
	}

	[Fact]
	public async Task GrapesDocketsAreReviewedAndSavedOnlyOnceTheTrailerCheckIsAccepted()
	{
		var run = await Runs.Open(16);
		await UI.Run(() => run.DocketsVm.BeginReviewCommand);
		var review = await UI.UntilPage<RunDocketsReviewPage>();
		// The review page must show G1 among its labels.
		Assert.Contains("G1", await UI.OnMain(() => review.GetVisualTreeDescendants().OfType<Label>().Select(a => a.Text).ToArray()));
		await UI.Until(() => run.DocketsVm.CloseReviewCommand != null, "the review");
		await UI.Run(() => run.DocketsVm.CloseReviewCommand);
		await UI.UntilPage<RunDetailsPage>();

		var docket = await Edit(await UI.OnMain(() => run.DocketsVm.DocketVms.Single()));
		// One more than the current quantity, so a saved change can be told from an unsaved one.
		var quantity = await UI.OnMain(() => docket.Quantity + 1);
		await UI.OnMain(() => docket.Quantity = quantity);
		await UI.Run(() => docket.BeginSaveCommand);
		await UI.Answer("Tank Outlets sealed", "No");
		await Task.Delay(2100); // Save ignores another tap within its cooldown
		Assert.IsType<DocketDetailsPage>(await UI.OnMain(() => UI.Current));
		// Answering "No" to the trailer check keeps the form open and leaves the model's quantity
		// untouched.
		Assert.NotEqual(quantity, await UI.OnMain(() => docket.Docket.Quantity));
		await UI.Run(() => docket.BeginSaveCommand);
		await UI.Answer("Tank Outlets sealed", "Yes");
		await UI.UntilPage<RunDetailsPage>();
		// The run page must show the new quantity followed by " L".
		Assert.Contains($"{quantity} L", await UI.OnMain(() => UI.Current.GetVisualTreeDescendants().OfType<Label>().Select(a => a.Text).ToArray()));
		await Runs.Uploaded(() => docket.Docket);
		Assert.Equal(quantity, (double)(await Runs.Server("docket", Runs.Docket(14)))["Quantity"]);
	}

	/// <summary>What the camera takes next: a photo of one colour.</summary>
	static void Camera(SKColor colour)
	{
		var jpeg = Path.Combine(AppFixture.Home, $"camera-{colour}.jpg");
		// A 3000 by 2000 bitmap, wider than both widths checked later, so the app has to shrink
		// the photo.
		using (var bitmap = new SKBitmap(3000, 2000))
		{
			bitmap.Erase(colour);
			// The file name holds the colour, so two photos of one colour share, and overwrite,
			// one file.
			File.WriteAllBytes(jpeg, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
		}
		AndroidHost.NextPhoto(jpeg);
	}

	static async Task<DocketPhotosVm> ManagePhotos(DocketVm docket)
	{
		await UI.Run(() => docket.ManagePhotosCommand);
		var photos = await UI.Vm<DocketManagePhotosPage, DocketPhotosVm>();
		await UI.Until(() => photos.UpdatePaperPhotoCommand != null, "the photos page");
		return photos;
	}

	[Fact]
	public async Task J14_PaperAndCargoPhotosAreResizedSavedAndShownAfterReload()
	{
		var run = await Runs.Open(16);
		var docket = await UI.OnMain(() => run.DocketsVm.DocketVms.Single());
		var photos = await ManagePhotos(docket);
		Camera(SKColors.Orange);
		await UI.Run(() => photos.UpdatePaperPhotoCommand);
		await UI.Until(() => photos.IsPaperThumbVisible, "the paper photo");
		Camera(SKColors.Orange);
		await UI.Run(() => photos.UpdateCargoPhoto0Command);
		await UI.Until(() => photos.IsCargoThumb0Visible, "the cargo photo");
		await UI.Run(() => photos.BeginSaveCommand);
		await UI.UntilPage<RunDetailsPage>();
		using (var thumb = SKBitmap.Decode(await UI.OnMain(() => docket.PaperThumb)))
		using (var photo = SKBitmap.Decode(Convert.FromBase64String(await UI.OnMain(() => docket.PaperPhotoStr))))
			Assert.Equal((200, 1600), (thumb.Width, photo.Width));

		await Runs.Uploaded(() => docket.Docket);
		var stored = await Runs.Server("docket", Runs.Docket(14));
		Assert.NotNull(stored["PaperThumb"]);
		// Indexing the stored docket by "CargoThumbs" and then 0 reads the first cargo thumbnail.
		Assert.NotNull(stored["CargoThumbs"][0]);
		await UI.Run(() => run.CloseCommand);
		var work = (CurrentWorkVm)(await UI.UntilPage<CurrentWorkPage>()).BindingContext;
		// ReloadCommand is not only set but able to run before it is tapped.
		await UI.Until(() => work.ReloadCommand?.CanExecute(null) == true, "reload");
		await UI.Run(() => work.ReloadCommand);
		// A reload builds a new view model for the same docket, so the wait looks for one other
		// than the old view model.
		await UI.Until(() => DocketVmStore.Vms.Any(a => a.Docket.Id == Runs.Docket(14) && a != docket), "the reload");
		var reloaded = await UI.OnMain(() => DocketVmStore.Vms.Single(a => a.Docket.Id == Runs.Docket(14)));
		// The reloaded docket must show its paper and first cargo thumbnails again, taken from the
		// server's copy.
		Assert.True(await UI.OnMain(() => reloaded.PaperThumb != null && reloaded.CargoThumbs[0] != null && reloaded.IsSmallThumb1Visible));
	}

	[Fact]
	public async Task DeletedCargoPhotoMakesWayForTheNextOneOnTheServer()
	{
		var run = await Runs.Open(15);
		var docket = await UI.OnMain(() => run.DocketsVm.DocketVms.Single(a => a.PaperNo == "M2"));
		var photos = await ManagePhotos(docket);
		Camera(SKColors.Red);
		await UI.Run(() => photos.UpdateCargoPhoto0Command);
		await UI.Until(() => photos.IsCargoThumb0Visible, "the first cargo photo");
		Camera(SKColors.Blue);
		await UI.Run(() => photos.UpdateCargoPhoto1Command);
		await UI.Until(() => photos.IsCargoThumb1Visible, "the second cargo photo");
		await UI.Run(() => photos.BeginSaveCommand);
		await UI.UntilPage<RunDetailsPage>();
		await Runs.Uploaded(() => docket.Docket);
		// The second photo's thumbnail as the server stored it; after the deletion it should move
		// into slot 0.
		var second = (string)(await Runs.Server("docket", Runs.Docket(13)))["CargoThumbs"][1];

		photos = await ManagePhotos(docket);
		await UI.Run(() => photos.UpdateCargoPhoto0Command);
		// Tapping a cargo slot that already holds a photo offers actions in an alert dialog
		// instead of taking a new photo.
		await UI.Until(() => Android.App.AlertDialog.Open.Any(a => a.Buttons.Contains("Delete")), "the photo's actions");
		await UI.OnMain(() => Android.App.AlertDialog.Open.Single().Answer("Delete"));
		// With the first photo deleted, the second moves up into slot 0, so slot 1 shows nothing.
		await UI.Until(() => !photos.IsCargoThumb1Visible, "the photos to close up");
		await UI.Run(() => photos.BeginSaveCommand);
		await UI.UntilPage<RunDetailsPage>();
		await Runs.Uploaded(() => docket.Docket);
		var thumbs = (await Runs.Server("docket", Runs.Docket(13)))["CargoThumbs"];
		// On the server, the second photo's thumbnail now fills slot 0 and slot 1 is empty.
		Assert.Equal((second, null), ((string)thumbs[0], (string)thumbs[1]));
	}
}
