/*
 * Drives the inspections journey end to end against the app and its stub server: a seeded
 * inspection is opened and cancelled, then a new one is added through the validation prompts,
 * edited and deleted. The same view model, vm, is followed through all three stages. Each later
 * stage relies on the earlier save having replaced vm.Inspection with the server's copy. That is
 * why the test waits on Id and TypeCode, since the list updates before the server has answered.
 */
using MireVel.Pages;
using MireVel.ViewModels;
using MireVel.Views;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class InspectionTests
{
	[Fact]
	public async Task J16_InspectionListedAddedEditedAndDeleted()
	{
		await Form.LogIn("T101");
		var list = await Form.Show<InspectionsPage, InspectionsVm>("//inspections", a => a.AddCommand);
		// The seeded inspection is found by its fixed id, so Single fails unless the seed holds
		// exactly one inspection with that id.
		var seeded = await UI.OnMain(() => list.Items.OfType<InspectionVm>().Single(a => a.Inspection.Id == Guid.Parse("90000000-0000-0000-0000-000000000001")));
		await UI.Run(() => seeded.EditCommand);
		var (page, _) = await Form.Details<InspectionDetailsPage, InspectionVm>(a => a.CancelCommand);
		Assert.Equal("Filter Inspection", await UI.OnMain(() => page.GetVisualTreeDescendants().OfType<LabeledTextView>().Single(a => a.Label == "Type").Text));
		await UI.Run(() => seeded.CancelCommand);

		await UI.UntilPage<InspectionsPage>();
		await UI.Run(() => list.AddCommand);
		(page, var vm) = await Form.Details<InspectionDetailsPage, InspectionVm>(a => a.SaveAndCloseCommand);
		// Saving the empty form first proves that a missing Work Type is refused; the same vm is
		// then filled in and saved again.
		await UI.Run(() => vm.SaveAndCloseCommand);
		await UI.Answer("Please select a Work Type", "Go Back");
		await UI.OnMain(() =>
		{
			Form.Pick(page, "Work Type", "Lordatro Oils");
			Form.Pick(page, "Type", "Filter Change");
			Form.Pick(page, "Location", "Depot Inspection Yard");
		});
		await UI.Again(() => vm.SaveAndCloseCommand);
		await UI.Answer("You MUST complete a Cleaning", "Ok");
		await UI.UntilPage<InspectionsPage>();
		// The new inspection must head the list under a heading for 1 January of the current year,
		// and it must be the very same vm object rather than a copy.
		Assert.Equal(new object[] { new DateTime(DateTime.Now.Year, 1, 1), vm }, await UI.OnMain(() => list.Items.Take(2).ToArray()));
		Assert.Equal("T101 • TR301 • TR302 Lordatro Oils • Filter Change", await UI.OnMain(() => $"{vm.TruckConfiguration} {vm.Description}"));
		// An inspection after the trailers' last cleaning means they must be cleaned.
		Assert.True(await UI.OnMain(() => vm.Trailer1Lob.RequiresClean && vm.Trailer2Lob.RequiresClean));
		// Id stays Guid.Empty until the server has stored the inspection, so the edit below would
		// otherwise work on a record the server does not have yet.
		await UI.Until(() => vm.Inspection.Id != Guid.Empty, "the server's copy", 30);

		await UI.Run(() => vm.EditCommand);
		page = (await Form.Details<InspectionDetailsPage, InspectionVm>(a => a.SaveAndCloseCommand)).Item1;
		await UI.OnMain(() => Form.Pick(page, "Type", "Filter Inspection"));
		await UI.Run(() => vm.SaveAndCloseCommand);
		await UI.Answer("You MUST complete a Cleaning", "Ok");
		await UI.UntilPage<InspectionsPage>();
		// Keeping the sent Inspection lets the wait below require a different object whose
		// TypeCode is FILTER_INSPECTION, which is the copy the server returned.
		var sent = await UI.OnMain(() => vm.Inspection);
		await UI.Until(() => vm.Inspection != sent && vm.Inspection.TypeCode == "FILTER_INSPECTION", "the server's copy", 30);

		await UI.Run(() => vm.EditCommand);
		await Form.Details<InspectionDetailsPage, InspectionVm>(a => a.DeleteCommand);
		await UI.Run(() => vm.DeleteCommand);
		await UI.Answer("delete this Inspection", "Yes");
		await UI.UntilPage<InspectionsPage>();
		Assert.DoesNotContain(vm, await UI.OnMain(() => list.Items));
		// The delete is checked twice: locally, by the item leaving the list, and on the server,
		// by its log line naming the id.
		await UI.Until(() => AppFixture.ServerLines().Contains($"inspection {vm.Inspection.Id} deleted"), "the server's delete", 30);
	}
}
