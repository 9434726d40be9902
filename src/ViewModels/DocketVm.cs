/*
 * Wraps one Docket model of a run in an editable view model: InitFromModel copies the model into
 * buffer fields, the bound pages edit those fields, and UpdateModel writes them back before
 * DocketVmStore schedules the upsert. Display, visibility and requirement flags come from the
 * owning RunVm's Run settings, so changing a run rule changes what this class shows and checks.
 * Saving from the details page goes through Validate, then a question sequence chosen by the
 * docket's line of business, and commits only when that sequence returns "_ACCEPT_". Commands and
 * event subscriptions are created in the appearing hooks and cleared in the matching disappearing
 * hooks, so those calls must come in pairs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MireVel.Models.Bd2Api;
using MireVel.DataTemplateSelectors;
using MireVel.Pages;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;

namespace MireVel.ViewModels;

/// <summary>
/// One instance serves both the docket's row in the run details list and the docket details page,
/// so both read the same buffer fields. The row and the page each have their own set of commands
/// and their own appearing and disappearing hooks.
/// </summary>
public class DocketVm : VmBase, IUpdateableVm, IViewOrEditVm, IStackItemViewVm
{
    /// <summary>
    /// Each command stays null until its page's appearing hook creates it, and is set back to null
    /// by the matching disappearing hook. The private setters raise change notifications, so bound
    /// buttons pick up each new instance.
    /// </summary>
    private ICommand _editCommand;
    private ICommand _beginSaveCommand;
    private ICommand _cancelCommand;
    private ICommand _deleteCommand;
    private ICommand _saveKgCommand;
    private ICommand _managePhotosCommand;
    private ICommand _showBarcodeCommand;
    
    public ICommand EditCommand
    {
        get { return _editCommand; }
        private set { SetProperty(ref _editCommand, value); }
    }
    
    public ICommand BeginSaveCommand
    {
        get { return _beginSaveCommand; }
	    private set { SetProperty(ref _beginSaveCommand, value); }
    }
    
    public ICommand CancelCommand
    {
        get { return _cancelCommand; }
        private set { SetProperty(ref _cancelCommand, value); }
    }
    
    public ICommand DeleteCommand
    {
        get { return _deleteCommand; }
        private set { SetProperty(ref _deleteCommand, value); }
    }
    
    public ICommand SaveKgCommand
    {
        get { return _saveKgCommand; }
        private set { SetProperty(ref _saveKgCommand, value); }
    }
    
    public ICommand ManagePhotosCommand
    {
        get { return _managePhotosCommand; }
        private set { SetProperty(ref _managePhotosCommand, value); }
    }
    
    public ICommand ShowBarcodeCommand
    {
        get { return _showBarcodeCommand; }
        private set { SetProperty(ref _showBarcodeCommand, value); }
    }

    /// <summary>
    /// Built once in the constructor, so ThisArray returns the same one-element array holding this
    /// instance on every read.
    /// </summary>
    private readonly DocketVm[] _thisArray;
    
    public DocketVm[] ThisArray
    {
        get { return _thisArray; }
    }
    
    private Docket _docket;
    
    public Docket Docket
    {
        get { return _docket; }
        // InitFromModel is passed to SetProperty as the callback. It reloads every buffer field
        // from the new model, so any unsaved edits are replaced.
        set { SetProperty(ref _docket, value, InitFromModel); }
    }

    public IUpdateable Item
    {
        get { return Docket; }
    }

    /// <summary>
    /// RunVm must be assigned before Docket. The Docket setter runs InitFromModel, which reads
    /// RunVm.Run at once and would fail on a null RunVm.
    /// </summary>
    public DocketVm(RunVm runVm, Docket docket)
    {
	    _thisArray = [this];
        RunVm = runVm;
        Docket = docket;
    }

    /// <summary>
    /// Builds an unsaved docket with a fresh MireVelId and an empty Id, linked to the run. Each
    /// product and Jo field comes from the given docket when that field is non-null, and otherwise
    /// from the run's default. For example, passing a previous docket whose ProductId is set copies
    /// its product, while a null JoValue_SET on it falls back to run.JoValue_SET.
    /// </summary>
    public static Docket CreateDocket(Run run, Docket docket = null)
    {
	    return new Docket()
	    {
		    MireVelId = Guid.NewGuid(),
		    Id = Guid.Empty,
		    LobId = run.LobId,
		    RunMireVelId = run.MireVelId,
		    RunId = run.Id,
		    TruckId = run.TruckId,
		    ProductId = docket?.ProductId ?? run.ProductId,
		    SourceCode = "MOBILE",
		    JoId_GRADE = docket?.JoId_GRADE ?? run.JoId_GRADE,
		    JoId_SPECIES = docket?.JoId_SPECIES ?? run.JoId_SPECIES,
		    JoId_LENGTH = docket?.JoId_LENGTH ?? run.JoId_LENGTH,
		    JoValue_CMPT = docket?.JoValue_CMPT ?? run.JoValue_CMPT,
		    JoValue_SET = docket?.JoValue_SET ?? run.JoValue_SET,
		    JoValue_SRC_TEMP_C = docket?.JoValue_SRC_TEMP_C ?? run.JoValue_SRC_TEMP_C,
		    JoValue_EU_ELIG = docket?.JoValue_EU_ELIG ?? run.JoValue_EU_ELIG,
	    };
    }

    /// <summary>
    /// Hands the whole view model to the shared store. Save calls UpdateModel first so the model
    /// already holds the buffer values.
    /// </summary>
    public void ScheduleUpsert()
    {
	    DocketVmStore.Instance.ScheduleUpsert(this);
    }
    
    public void ScheduleDelete()
    {
	    DocketVmStore.Instance.ScheduleDelete(this);
    }

    /// <summary>
    /// The template selector needs the details page before it can choose templates for it.
    /// </summary>
    public void OnDetailsBinding(DocketDetailsPage page)
    {
	    TemplateSelector.Page = page;
    }

    #region API Model Binding

    public RunVm RunVm { get; private set; }

    /// <summary>
    /// Writes the backing fields directly instead of using the setters. This skips the per-property
    /// notifications and the setter callbacks; the single empty-name notification at the end stands
    /// in for all of them.
    /// </summary>
    private void InitFromModel()
    {
	    Log.Debug($"DocketVm.InitFromModel()");
	    
	    // SingleOrDefault yields null when no item matches, including when the model id is null,
	    // and throws if the run lists the same id twice.
	    _product = RunVm.Run.Products.SingleOrDefault(a => a.Id == Docket.ProductId);
	    _jo_SPECIES = RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_SPECIES);
	    _jo_GRADE = RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_GRADE);
	    _jo_LENGTH = RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_LENGTH);
	    _paperNo = Docket.PaperNo;
	    _quantity = Docket.Quantity;
	    _kg = Docket.Kg;
	    _jo_CMPT = Docket.JoValue_CMPT;
	    _jo_SET = Docket.JoValue_SET;
	    // The model stores these two values as text. Unparseable temperature text becomes null,
	    // and the flag is true only when the text parses as true.
	    _jo_SRC_TEMP_C = double.TryParse(Docket.JoValue_SRC_TEMP_C, out double fValue) ? fValue : null;
	    _jo_EU_ELIG = bool.TryParse(Docket.JoValue_EU_ELIG, out bool bValue) && bValue;
	    // Passes false because the empty-name notification below already refreshes every thumbnail
	    // property.
	    UpdateThumbs(false);
	    Products = RunVm.Run.Products;
	    // Each list is empty when the run hides that category, which makes the matching
	    // IsJoVisible_* property false.
	    Jos_SPECIES = RunVm.Run.JobOptions.Where(a => RunVm.Run.IsJoVisible_SPECIES && a.CategoryCode == "SPECIES").ToArray();
	    Jos_GRADE = RunVm.Run.JobOptions.Where(a => RunVm.Run.IsJoVisible_GRADE && a.CategoryCode == "GRADE").ToArray();
	    Jos_LENGTH = RunVm.Run.JobOptions.Where(a => RunVm.Run.IsJoVisible_LENGTH && a.CategoryCode == "LENGTH").ToArray();
        // By the INotifyPropertyChanged convention, an empty property name tells bindings that
        // every property may have changed.
        InvokePropertyChanged(string.Empty);
    }

    public byte[] PaperThumb { get; set; }
    
    public string PaperThumbStr { get; set; }

    public string PaperPhotoStr { get; set; }
    
    /// <summary>
    /// Sized once from Docket.CargoPhotoCount and refilled in place by UpdateThumbs, so bindings
    /// keep the same array instances.
    /// </summary>
    public byte[][] CargoThumbs { get; } = new byte[Docket.CargoPhotoCount][];
    
    public string[] CargoThumbStrs { get; } = new string[Docket.CargoPhotoCount];

    public string[] CargoPhotoStrs { get; } = new string[Docket.CargoPhotoCount];

    /// <summary>
    /// Only dockets with the MOBILE source code, which CreateDocket assigns, must carry a paper
    /// photo.
    /// </summary>
    public bool RequirePaperPhoto => RunVm.Run.RequireDocketPaperPhoto && Docket.SourceCode == "MOBILE";

    public bool RequireCargoPhotos => RunVm.Run.RequireDocketCargoPhotos;

    public bool IsReadOnly => RunVm.Run.PhotosSubmitted;

    public bool CanEdit => true;

    /// <summary>
    /// Deletion needs three things: photos not yet submitted, the vm present in the store, and
    /// either a product that does not require a docket or more dockets than the status region's
    /// minimum. For example, with MinDocketCount 1 and two dockets, 2 &gt; 1 allows it. With a null
    /// region the lifted comparison is false, so a docket whose product requires one cannot be
    /// deleted.
    /// </summary>
    public bool CanDelete
    {
	    get
	    {
		    return !IsReadOnly
			                 && (Product?.RequiresDocket != true || RunVm.DocketsVm.Count > RunVm.StatusVm.StatusRegion?.MinDocketCount)
			                 && DocketVmStore.Vms.Contains(this);
	    }
    }

    /// <summary>
    /// The thumbnail properties below look only at PaperThumb and CargoThumbs[0]. Cargo thumbnails
    /// at later slots never decide visibility; they only feed PlusThumbCount.
    /// </summary>
    public bool IsLargePhotoButtonVisible =>
	    (RunVm.Run.AllowDocketCargoPhotos || RunVm.Run.AllowDocketPaperPhoto)
	    && (!RunVm.Run.PhotosSubmitted && PaperThumb == null && CargoThumbs[0] == null);

    public bool IsAnyThumbVisible =>
	    (RunVm.Run.AllowDocketCargoPhotos || RunVm.Run.AllowDocketPaperPhoto)
	    && (RunVm.Run.PhotosSubmitted || PaperThumb != null || CargoThumbs[0] != null);

    /// <summary>
    /// A large thumbnail appears only when one photo kind is disallowed and only the other kind is
    /// present. For example, with paper photos disallowed, no paper thumb and cargo slot 0 filled,
    /// the cargo image shows large.
    /// </summary>
    public bool IsLargeThumbVisible =>
	    IsAnyThumbVisible
	    && ((!RunVm.Run.AllowDocketPaperPhoto && PaperThumb == null && CargoThumbs[0] != null)
	        || (!RunVm.Run.AllowDocketCargoPhotos && PaperThumb != null && CargoThumbs[0] == null));

    /// <summary>
    /// When photos are submitted but neither thumbnail exists, IsAnyThumbVisible is true while both
    /// small thumbnails stay hidden.
    /// </summary>
    public bool IsSmallThumb0Visible => IsAnyThumbVisible && !IsLargeThumbVisible && (PaperThumb != null || CargoThumbs[0] != null);

    public bool IsSmallThumb1Visible => IsAnyThumbVisible && !IsLargeThumbVisible && (PaperThumb != null && CargoThumbs[0] != null);

    public bool IsSmallPhotoButtonVisible => IsSmallThumb0Visible && !IsSmallThumb1Visible;

    public bool IsPlusThumbCountVisible => IsSmallThumb1Visible && PlusThumbCount > 0;

    /// <summary>
    /// Counts filled cargo slots minus the one already shown, so three cargo thumbnails give 2.
    /// With none it is -1, but IsPlusThumbCountVisible hides that case.
    /// </summary>
    public int PlusThumbCount => CargoThumbs.Count(a => a != null) - 1;

    /// <summary>
    /// Each stream request gets a new MemoryStream over the stored bytes. The paper thumbnail takes
    /// precedence over cargo slot 0.
    /// </summary>
    public ImageSource LargeThumbSource => IsLargeThumbVisible ? ImageSource.FromStream(() => new MemoryStream(PaperThumb ?? CargoThumbs[0])) : null;

    public ImageSource SmallThumb0Source => IsSmallThumb0Visible ? ImageSource.FromStream(() => new MemoryStream(PaperThumb ?? CargoThumbs[0])) : null;

    /// <summary>
    /// With both thumbnails present, slot 0 shows the paper image and slot 1 the cargo image.
    /// </summary>
    public ImageSource SmallThumb1Source => IsSmallThumb1Visible ? ImageSource.FromStream(() => new MemoryStream(CargoThumbs[0])) : null;

    /// <summary>
    /// A vm that is not yet in the store cannot be deleted, so it is labelled as new.
    /// </summary>
    public string Title => CanDelete ? "Docket Details" : "New Docket";

    /// <summary>
    /// A paper number gives "#" plus the number, for example "#4512". Otherwise the label is the
    /// docket's one-based position among the run's dockets, so the third gives "3".
    /// </summary>
    public string Number =>
	    !string.IsNullOrWhiteSpace(PaperNo)
		    ? $"#{PaperNo}"
		    : $"{_IEnumerable.IndexOf(DocketVmStore.GetDocketVmsForSameRun(Docket), this) + 1}";

    /// <summary>
    /// When neither grade nor length options are shown, the row shows the quantity and units.
    /// Otherwise it shows the two chosen options separated by a bullet.
    /// </summary>
    public string Details => !IsJoVisible_GRADE && !IsJoVisible_LENGTH
	    ? QuantityStr + " " + UnitsDescription
	    : $"{Jo_GRADE} • {Jo_LENGTH}";

    public bool IsCrewVisible => !string.IsNullOrWhiteSpace(CrewName);

    public string CrewName => RunVm.Run.CrewName;

    public bool IsCustomerVisible => !string.IsNullOrWhiteSpace(CustomerName);

    public string CustomerName => RunVm.Run.CustomerName;

    public bool IsElectronicNoVisible => Docket.ElectronicNo != null;

    public string ElectronicNoStr => Docket.ElectronicNo?.ToString();

    /// <summary>
    /// A null step tells AddErrors to skip the numeric check, so letters are accepted. A step of 1
    /// requires a whole number.
    /// </summary>
    public double? PaperNoStep => RunVm.Run.DocketPaperNoAllowLetters ? null : 1;

    public int PaperNoMaxLength => RunVm.Run.DocketPaperNoMaxLength ?? 100;

    public bool IsPaperNoVisible => RunVm.Run.AllowDocketPaperNo;

    public bool IsPaperNoRequired => RunVm.Run.AllowDocketPaperNo;
    
    private string _paperNo;
    
    public string PaperNo
    {
	    get { return _paperNo; }
	    // Number depends on PaperNo, so it is re-announced on every change.
	    set { SetProperty(ref _paperNo, value, () => InvokePropertyChanged(nameof(Number))); }
    }

    public IEnumerable<Product> Products { get; private set; }

    public bool IsKgVisible => RunVm.Run.AllowDocketKg;

    /// <summary>
    /// With one product or none, the picker is hidden and Validate does not demand a selection.
    /// </summary>
    public bool IsProductVisible => Products.Count() > 1;

    public bool IsQtyRequired => RunVm.Run.RequireDocketQty;

    /// <summary>
    /// With DocketDecimals 2 the step is 1 / 10^2 = 0.01; with null it is 1.
    /// </summary>
    public double QtyStep => 1 / Math.Pow(10, RunVm.Run.DocketDecimals ?? 0);

    public int QtyMaxValue => AppSettings.Instance.DocketMaxQty;
    
    public int KgMaxValue => AppSettings.Instance.DocketMaxKg;

    private Product _product;

    public Product Product
    {
	    get { return _product; }
	    // UnitsDescription is derived from Product, so bindings are told to refresh it.
	    set { SetProperty(ref _product, value, () => InvokePropertyChanged(nameof(UnitsDescription))); }
    }

    /// <summary>
    /// Also called while Product is still null, with the run's units code.
    /// </summary>
    public string UnitsDescription => Product.GetUnitsDescription(Product, RunVm.Run.DocketUnitsCode);
    
    private double? _quantity;

    public double? Quantity
    {
	    get { return _quantity; }
	    // QuantityStr is derived from Quantity and is refreshed with it.
	    set { SetProperty(ref _quantity, value, () => InvokePropertyChanged(nameof(QuantityStr))); }
    }

    /// <summary>
    /// Formats with group separators and at most three decimals in the current culture, for example
    /// 12500.5 gives "12,500.5". A null quantity gives an empty string.
    /// </summary>
    public string QuantityStr => Quantity?.ToString("###,###,###,###.###") ?? string.Empty;
    
    private double? _kg;

    public double? Kg
    {
	    get { return _kg; }
	    set { SetProperty(ref _kg, value); }
    }

    public bool IsJoRequired_SPECIES => RunVm.Run.IsJoRequired_SPECIES;

    public bool IsJoRequired_GRADE => RunVm.Run.IsJoRequired_GRADE;

    public bool IsJoRequired_LENGTH => RunVm.Run.IsJoRequired_LENGTH;

    public bool IsJoRequired_CMPT => RunVm.Run.IsJoRequired_CMPT;

    public bool IsJoRequired_SET => RunVm.Run.IsJoRequired_SET;

    public bool IsJoRequired_SRC_TEMP_C => RunVm.Run.IsJoRequired_SRC_TEMP_C;

    public IEnumerable<JobOption> Jos_SPECIES { get; private set; }

    public IEnumerable<JobOption> Jos_GRADE { get; private set; }

    public IEnumerable<JobOption> Jos_LENGTH { get; private set; }
    
    /// <summary>
    /// These three depend on the filtered option lists, while the CMPT, SET, SRC_TEMP_C and EU_ELIG
    /// flags below read the run directly.
    /// </summary>
    public bool IsJoVisible_SPECIES => Jos_SPECIES.Any();

    public bool IsJoVisible_GRADE => Jos_GRADE.Any();

    public bool IsJoVisible_LENGTH => Jos_LENGTH.Any();

    public bool IsJoVisible_CMPT => RunVm.Run.IsJoVisible_CMPT;

    public bool IsJoVisible_SET => RunVm.Run.IsJoVisible_SET;

    public bool IsJoVisible_SRC_TEMP_C => RunVm.Run.IsJoVisible_SRC_TEMP_C;

    public bool IsJoVisible_EU_ELIG => RunVm.Run.IsJoVisible_EU_ELIG;

    public double? JoStep_CMPT => RunVm.Run.JoValueStep_CMPT;

    public double? JoStep_SET => RunVm.Run.JoValueStep_SET;

    public double? JoStep_SRC_TEMP_C => RunVm.Run.JoValueStep_SRC_TEMP_C;
    
    public int SrcTempCMaxValue => AppSettings.Instance.DocketMaxSrcTempC;

    private JobOption _jo_SPECIES;

    public JobOption Jo_SPECIES
    {
	    get => _jo_SPECIES;
	    set { SetProperty(ref _jo_SPECIES, value); }
    }

    private JobOption _jo_GRADE;

    public JobOption Jo_GRADE
    {
	    get => _jo_GRADE;
	    set { SetProperty(ref _jo_GRADE, value); }
    }

    private JobOption _jo_LENGTH;

    public JobOption Jo_LENGTH
    {
	    get => _jo_LENGTH;
	    set { SetProperty(ref _jo_LENGTH, value); }
    }

    private string _jo_CMPT;

    public string Jo_CMPT
    {
	    get => _jo_CMPT;
	    set { SetProperty(ref _jo_CMPT, value); }
    }

    private string _jo_SET;

    public string Jo_SET
    {
	    get => _jo_SET;
	    set { SetProperty(ref _jo_SET, value); }
    }

    private double? _jo_SRC_TEMP_C;

    public double? Jo_SRC_TEMP_C
    {
	    get => _jo_SRC_TEMP_C;
	    set { SetProperty(ref _jo_SRC_TEMP_C, value); }
    }

    private bool _jo_EU_ELIG;

    public bool Jo_EU_ELIG
    {
	    get => _jo_EU_ELIG;
	    set { SetProperty(ref _jo_EU_ELIG, value); }
    }
    
    #endregion

    public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new ViewOrEditVmTemplateSelector();

    #region ViewOrEditVm Members

    /// <summary>
    /// The handler maps events to the next action. "BeginSave" picks the first question, each EU
    /// answer sets Jo_EU_ELIG and moves on, and any other event returns null. The other questions
    /// chain by id; for example, answering No on "MilkTagCheck" shows a notice and returns to it.
    /// Only the two trailer checks end the sequence, with "_ACCEPT_" or "_CANCEL_".
    /// </summary>
    private readonly QuestionSet<DocketVm> _questions = new QuestionSet<DocketVm>(
        new[]
        {
	        new Question
	        {
		        Id = "MilkEuEligibleCheck",
		        Title = "Verify With Site Operator",
		        Message = "Is the load EU/GB Eligible?",
		        Accept = Question.CreateHandleEventResponse("Yes", "MilkEuEligibleCheckYes"),
		        Cancel = Question.CreateHandleEventResponse("No", "MilkEuEligibleCheckNo"),
	        },
	        new Question
	        {
		        Id = "MilkTagCheck",
		        Title = "Check Required",
		        Message = "Are tags attached to valves?",
		        Accept = Question.CreateGoToQuestionResponse("Yes", "MilkSpillageCheck"),
		        Cancel = Question.CreateGoToQuestionResponse("No", "MilkTagCheckNo"),
	        },
	        new Question
	        {
		        Id = "MilkTagCheckNo",
		        Title = "PLEASE NOTE!",
		        Message = "All loads are required to have unique numbered tags from the Galnotix Transport Office.",
		        Accept = Question.CreateGoToQuestionResponse("Ok", "MilkTagCheck"),
	        },
	        new Question
	        {
		        Id = "MilkSpillageCheck",
		        Title = "Check Required",
		        Message = "Did spillage or contamination occur?",
		        Accept = Question.CreateGoToQuestionResponse("Yes", "MilkSpillageCheckYes"),
		        Cancel = Question.CreateGoToQuestionResponse("No", "MilkTrailerCheck"),
	        },
	        new Question
	        {
		        Id = "MilkSpillageCheckYes",
		        Title = "PLEASE NOTE!",
		        Message = "All spillage or contamination must be reported to the " +
		                  "Galnotix Transport Office and you must Complete an Incident Report.",
		        Accept = Question.CreateGoToQuestionResponse("Ok", "MilkSpillageReportedCheck"),
	        },
	        new Question
	        {
		        Id = "MilkSpillageReportedCheck",
		        Title = "IMPORTANT!",
		        Message = "Has spillage / contamination been reported?",
		        Accept = Question.CreateGoToQuestionResponse("Yes", "MilkTrailerCheck"),
		        Cancel = Question.CreateGoToQuestionResponse("No", "MilkSpillageCheck"),
	        },
	        new Question
	        {
		        Id = "MilkTrailerCheck",
		        Title = "Check Trailers",
		        Message = "• Are all Valves and Petcocks closed?" + Environment.NewLine +
		                  "• Are all Door Rubbers sealed?" + Environment.NewLine +
		                  "• Are all Dust Covers on?" + Environment.NewLine +
		                  "• Any sign of Leaks?",
		        Accept = Question.CreateReturnResultResponse("Ok", "_ACCEPT_"),
		        Cancel = Question.CreateReturnResultResponse("Cancel", "_CANCEL_"),
	        },
	        new Question
	        {
		        Id = "GrapesTrailerCheck",
		        Title = "Check Trailers",
		        Message = "• Are all Valves closed?" + Environment.NewLine +
		                  "• Are all Tank Outlets sealed?" + Environment.NewLine +
		                  "• Are all Lids closed and secured?" + Environment.NewLine +
		                  "• Any sign of Leaks?" + Environment.NewLine +
		                  "• You are 100% satisfied with all of the above and accountable for all actions?",
		        Accept = Question.CreateReturnResultResponse("Yes", "_ACCEPT_"),
		        Cancel = Question.CreateReturnResultResponse("No", "_CANCEL_"),
	        }
        },
	    (vm, @event, arg) =>
	    {
		    // Products that require tags start the checks at the tag question; all others skip
		    // straight to the spillage question.
		    string milkTagCheckId = (vm.Product?.RequiresTags == true) ? "MilkTagCheck" : "MilkSpillageCheck";
		    
		    switch (@event)
		    {
			    case "BeginSave":
			    {
				    // Four known line-of-business ids share the milk-style question sequence.
				    if (vm.Docket.LobId == LineOfBusiness.KnownIds.LordatroMilk ||
					    vm.Docket.LobId == LineOfBusiness.KnownIds.LordatroOils ||
					    vm.Docket.LobId == LineOfBusiness.KnownIds.LordatroWine ||
					    vm.Docket.LobId == LineOfBusiness.KnownIds.CalleriaMilk)
				    {
					    // The EU question is asked first only when the run shows the EU_ELIG
					    // option.
					    string questionId = vm.RunVm.Run.IsJoVisible_EU_ELIG
						    ? "MilkEuEligibleCheck"
						    : milkTagCheckId; 

					    return new Question.GoToQuestionAction { QuestionId = questionId };
				    }
				    else if (vm.Docket.LobId == LineOfBusiness.KnownIds.LordatroGrapes)
				    {
					    return new Question.GoToQuestionAction { QuestionId = "GrapesTrailerCheck" };
				    }
				    else
				    {
					    // Other lines of business skip the questions and accept at once.
					    return new Question.ReturnResultAction { Result = "_ACCEPT_" };
				    }
			    }
			    
			    // Both answers record the choice in the buffer field, which UpdateModel saves
			    // later, and then continue with the same tag or spillage question.
			    case "MilkEuEligibleCheckYes":
			    {
				    vm.Jo_EU_ELIG = true;
				    return new Question.GoToQuestionAction { QuestionId = milkTagCheckId };
			    }
			    
			    case "MilkEuEligibleCheckNo":
			    {
				    vm.Jo_EU_ELIG = false;
				    return new Question.GoToQuestionAction { QuestionId = milkTagCheckId };
			    }
			    
			    default:
			    {
				    return null;
			    }
		    }
	    });

    #region Change Tracking

    /// <summary>
    /// Counts run-details appearances minus disappearances, never below zero. It is only written to
    /// the log.
    /// </summary>
    private int _rdCount;
    
    public void OnRunDetailsAppearing()
    {
	    _rdCount++;
	    Log.Debug($"<!> DocketVm.OnRunDetailsAppearing() count={_rdCount}");
	    
	    // Row commands are rebuilt on each appearance because the disappearing hook nulls them.
	    EditCommand = new DebouncedCommand(() => PushAsync(DocketDetailsPage.Show(this)));
		ManagePhotosCommand = new DebouncedCommand(DoManagePhotosAsync);
	    ShowBarcodeCommand = new DebouncedCommand(DoShowBarcodeAsync);
	    SaveKgCommand = new DebouncedCommand(DoSaveKgAsync);
    }
    
    /// <summary>
    /// Set only by this vm's own delete, so removing the docket from the store does not also raise
    /// the "removed" alert.
    /// </summary>
    private bool _ignoreRemoval;
    
    public void OnRunDetailsDisappearing()
    {
	    _rdCount = Math.Max(_rdCount - 1, 0);
	    Log.Debug($"<!> DocketVm.OnRunDetailsDisappearing() count={_rdCount}");
	    
	    EditCommand = null;
		ManagePhotosCommand = null;
	    ShowBarcodeCommand = null;
	    SaveKgCommand = null;
    }

    /// <summary>
    /// Subscribes to the two store singletons and to shell navigation. Without the matching
    /// OnDetailsDisappearing the handlers stay attached, and a second appearance would attach them
    /// twice.
    /// </summary>
    public void OnDetailsAppearing()
    {
	    StartValidating();
	    TemplateSelector.OnAppearing();
	    
	    DocketVmStore.Instance.PropertyChanged += OnDocketVmStorePropertyChanged;
	    RunVmStore.Instance.PropertyChanged += OnRunVmStorePropertyChanged;
	    
	    BeginSaveCommand = new DebouncedCommand(DoBeginSaveAsync);
	    CancelCommand = new DebouncedCommand(DoCancelAsync);
	    DeleteCommand = new DebouncedCommand(DoDeleteAsync);
    }
    
    public void OnDetailsDisappearing()
    {
	    StopValidating();
	    TemplateSelector.OnDisappearing();
	    
	    DocketVmStore.Instance.PropertyChanged -= OnDocketVmStorePropertyChanged;
	    RunVmStore.Instance.PropertyChanged -= OnRunVmStorePropertyChanged;
	    
	    BeginSaveCommand = null;
	    CancelCommand = null;
	    DeleteCommand = null;
    }

    /// <summary>
    /// Attaches the unsaved-change guard to shell navigation. Every path that pops the page
    /// detaches it first, so that pop is not itself blocked.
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
    /// Reacts only when the store reports its collection changed, or sends an empty name meaning
    /// everything changed. The check runs on the main thread because it shows an alert and pops the
    /// page.
    /// </summary>
    private void OnDocketVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
	    if (!GlobalVm.Instance.IsLoggedIn)
	    {
		    return;
	    }
	    else if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(DocketVmStore.VmCollection)))
	    {
		    App.BeginInvokeOnMainThread(async () =>
		    {
				// A docket with an empty Id, as CreateDocket makes, never triggers this alert.
				if (!_ignoreRemoval && Docket.Id != Guid.Empty && !DocketVmStore.Vms.Contains(this))
				{
					StopValidating();
					await DisplayAlertAsync("Warning", "This Docket has been removed.", "Ok");
					await PopAsync();
				}
		    });
	    }
    }
    
    private void OnRunVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
	    if (!GlobalVm.Instance.IsLoggedIn)
	    {
		    return;
	    }
	    else if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(DocketVmStore.VmCollection)))
	    {
		    App.BeginInvokeOnMainThread(async () =>
		    {
			    // If the owning run is no longer visible, the whole navigation stack is popped,
			    // not just this page.
			    if (!RunVmStore.VisibleVms.Contains(this.RunVm))
			    {
				    StopValidating();
				    await DisplayAlertAsync("Warning", "This Run has been removed.", "Ok");
				    await PopToRootAsync();
			    }
		    });
	    }
    }

    /// <summary>
    /// When there are unsaved edits, the navigation is cancelled and the save flow starts instead.
    /// That flow closes the page only if the save is accepted.
    /// </summary>
    private void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
    {
	    if (!GlobalVm.Instance.IsLoggedIn)
	    {
		    return;
	    }
	    else if (HasChanges())
	    {
		    App.BeginInvokeOnMainThread(() => DoBeginSaveAsync());
		    e.Cancel();
	    }
    }

    /// <summary>
    /// Recomputes each model value the same way InitFromModel does, so a freshly loaded buffer
    /// reports no changes. Product and options are compared by reference against the run's
    /// instances, which InitFromModel also uses.
    /// </summary>
    private bool HasChanges()
    {
	    return Product != RunVm.Run.Products.SingleOrDefault(a => a.Id == Docket.ProductId)
	           || Jo_SPECIES != RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_SPECIES)
		       || Jo_GRADE != RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_GRADE)
		       || Jo_LENGTH != RunVm.Run.JobOptions.SingleOrDefault(a => a.Id == Docket.JoId_LENGTH)
	           || PaperNo != Docket.PaperNo
		       || Quantity != Docket.Quantity
		       || Kg != Docket.Kg
		       || Jo_CMPT != Docket.JoValue_CMPT
		       || Jo_SET != Docket.JoValue_SET
		       || Jo_SRC_TEMP_C != (double.TryParse(Docket.JoValue_SRC_TEMP_C, out double fValue) ? (double?)fValue : null)
		       || Jo_EU_ELIG != (bool.TryParse(Docket.JoValue_EU_ELIG, out bool bValue) && bValue)
		    ;
    }

    /// <summary>
    /// The DocketPhotosVm helpers produce the thumbnail and photo strings, presumably with any
    /// pending photo changes applied. The thumbnail strings are then base64-decoded into the byte
    /// arrays the visibility properties read.
    /// </summary>
    public void UpdateThumbs(bool raisePropertyChanged = true)
    {
	    DocketPhotosVm.ApplyPaperPhotoChangeStr(Docket, out string thumbStr, out string photoStr);
	    PaperThumbStr = thumbStr;
	    PaperPhotoStr = photoStr;
	    
	    for (int i = 0; i < Docket.CargoPhotoCount; i++)
	    {
		    DocketPhotosVm.ApplyCargoPhotoChangeStr(Docket, i, out CargoThumbStrs[i], out CargoPhotoStrs[i]);
	    }
	    
	    PaperThumb = this.PaperThumbStr is not null ? Convert.FromBase64String(this.PaperThumbStr) : null;
	    
	    for (int i = 0; i < Docket.CargoPhotoCount; i++)
	    {
		    CargoThumbs[i] = this.CargoThumbStrs[i] is not null ? Convert.FromBase64String(this.CargoThumbStrs[i]) : null;
	    }
	    
	    // Callers outside InitFromModel leave the default true, because the thumbnail-dependent
	    // properties have no setters that would announce themselves.
	    if (raisePropertyChanged)
	    {
		    InvokePropertyChanged(nameof(IsLargePhotoButtonVisible));
		    InvokePropertyChanged(nameof(IsAnyThumbVisible));
		    InvokePropertyChanged(nameof(IsLargeThumbVisible));
		    InvokePropertyChanged(nameof(IsSmallThumb0Visible));
		    InvokePropertyChanged(nameof(IsSmallThumb1Visible));
		    InvokePropertyChanged(nameof(IsSmallPhotoButtonVisible));
		    InvokePropertyChanged(nameof(IsPlusThumbCountVisible));
		    InvokePropertyChanged(nameof(PlusThumbCount));
		    InvokePropertyChanged(nameof(LargeThumbSource));
		    InvokePropertyChanged(nameof(SmallThumb0Source));
		    InvokePropertyChanged(nameof(SmallThumb1Source));
	    }
    }

    /// <summary>
    /// Copies the buffer back to the model. Text is trimmed and passed through the same DyToNull
    /// calls that Validate uses, so the saved values match the ones that were checked.
    /// </summary>
    private void UpdateModel()
    {
	    Docket.ProductId = Product?.Id;
	    Docket.JoId_SPECIES = Jo_SPECIES?.Id;
	    Docket.JoId_GRADE = Jo_GRADE?.Id;
	    Docket.JoId_LENGTH = Jo_LENGTH?.Id;
		Docket.PaperNo = PaperNo != null ? _string.DyToNull(PaperNo.Trim()) : null;
		Docket.Quantity = Quantity.HasValue ? _double.DyToNull(Quantity.Value) : null;
	    // Validate refuses a fraction, so the cast to the model's whole kilograms loses nothing.
	    Docket.Kg = (int?)(Kg.HasValue ? _double.DyToNull(Kg.Value) : null);
	    Docket.JoValue_CMPT = Jo_CMPT != null ? _string.DyToNull(Jo_CMPT.Trim()) : null;
	    Docket.JoValue_SET = Jo_SET != null ? _string.DyToNull(Jo_SET.Trim()) : null;
	    Docket.JoValue_SRC_TEMP_C = Jo_SRC_TEMP_C?.ToString();
	    // False is stored as null rather than "False". Both read back as false in InitFromModel
	    // and HasChanges.
	    Docket.JoValue_EU_ELIG = Jo_EU_ELIG ? Jo_EU_ELIG.ToString() : null;
    }

    /// <summary>
    /// A missing ElectronicNo counts as 0, so such dockets sort before numbered ones.
    /// </summary>
    public static Comparison<DocketVm> SortComparison { get; } = (a, b) =>
	    a.Docket.ElectronicNo.GetValueOrDefault().CompareTo(b.Docket.ElectronicNo.GetValueOrDefault());

    /// <summary>
    /// Commits without validating. DoBeginSaveAsync and DoSaveKgAsync validate before calling it.
    /// </summary>
    public void Save()
    {
	    UpdateModel();
	    ScheduleUpsert();
	    // The run's row shows this view model, so it shows the saved values at once.
	    InvokePropertyChanged(nameof(Details));
    }
    
    /// <summary>
    /// Detaches the navigation guard before popping; otherwise the pop would see unsaved changes
    /// and be cancelled.
    /// </summary>
    private Task CloseAsync()
    {
	    StopValidating();
	    return PopAsync();
    }
    
    /// <summary>
    /// Errors always block the save. Warnings alone need the user's confirmation. Even a valid
    /// docket still passes through the question sequence, and only "_ACCEPT_" commits and closes.
    /// </summary>
    private async Task DoBeginSaveAsync()
    {
        if (!Validate(RunVm.StatusVm.Status, out string[] errs, out string[] warns))
        {
	        if (errs.Length > 0)
	        {
		        await DisplayAlertAsync("Problem With Docket", string.Join(Environment.NewLine, errs), "Go Back");
		        return;
	        }
	        else if (!await DisplayAlertAsync("Confirm", string.Join(Environment.NewLine, warns), "Save", "Go Back"))
	        {
		        return;
	        }
        }
        
        if (await _questions.HandleEventAsync(this, "BeginSave") == "_ACCEPT_")
        {
	        await DoCommitSaveAndCloseAsync();
        }
    }
    
    private Task DoCommitSaveAndCloseAsync()
    {
	    Save();
	    return CloseAsync();
    }

    /// <summary>
    /// With no changes the page simply closes. Abandoning changes reloads the buffer from the
    /// model, so the shared row goes back to the saved values.
    /// </summary>
    private async Task DoCancelAsync()
    {
	    if (!HasChanges())
	    {
		    await CloseAsync();
		    return;
	    }
	    else if (await DisplayAlertAsync("Confirm", "You have unsaved changes. Do you want to abandon them?", "Yes", "No"))
	    {
		    InitFromModel();
		    await CloseAsync();
	    }
    }

    /// <summary>
    /// The flag is set before the delete is scheduled, so the store's change event is ignored for
    /// this vm.
    /// </summary>
    private async Task DoDeleteAsync()
    {
	    if (await DisplayAlertAsync("Confirm", "Are you sure you want to delete this Docket?", "Yes", "No"))
	    {
		    _ignoreRemoval = true;
		    ScheduleDelete();
		    await CloseAsync();
	    }
    }
    
    /// <summary>
    /// The row's weight save only runs when something changed. Warnings are ignored and no
    /// questions are asked, and the page does not close.
    /// </summary>
    private async Task DoSaveKgAsync()
    {
	    if (!HasChanges())
	    {
		    return;
	    }
	    
	    if (!Validate(RunVm.StatusVm.Status, out string[] errs, out string[] warns) && errs.Length > 0)
	    {
		    await DisplayAlertAsync("Problem With Docket " + Number, string.Join(Environment.NewLine, errs), "Go Back");
		    return;
	    }
	    
	    Save();
    }
    
    #endregion

    #region Validation

    /// <summary>
    /// Returns true only when there are no errors and no warnings, so a false result can still be
    /// saveable. Callers check errors.Length to tell the cases apart.
    /// </summary>
    public bool Validate(RunStatus runStatus, out string[] errors, out string[] warnings)
    {
	    var errorList = new List<string>();
	    var warningList = new List<string>();
	    
	    AddErrors(errorList, PaperNo, "Paper No.", PaperNoStep, IsPaperNoRequired, IsPaperNoVisible);

	    string paperNo = PaperNo != null ? _string.DyToNull(PaperNo.Trim()) : null;

	    if (paperNo != null)
	    {
		    // Paper numbers are compared across the dockets of the same run, in the store's order.
		    DocketVm[] vms = DocketVmStore.GetDocketVmsForSameRun(Docket).ToArray();

		    // Any other docket with the same normalized paper number is an error naming that
		    // docket's Number.
		    DocketVm sameVm = vms.FirstOrDefault(a => a != this && (a.PaperNo != null ? _string.DyToNull(a.PaperNo.Trim()) : null) == paperNo);
		    _List.DyAddIf(errorList, sameVm != null, "Paper No. is the same as Docket " + sameVm?.Number);
		    
		    // Only a warning, for example "0451" against another docket's "451".
		    DocketVm diffVm = vms.FirstOrDefault(a => (a.PaperNo != null ? _string.DyToNull(a.PaperNo.Trim()) : null) is { } b && b.Length != paperNo.Length);
		    _List.DyAddIf(warningList, diffVm != null, "Paper No. has a different length from Docket " + diffVm?.Number);
		    
		    bool isSeqMissing = false;
		    // The sequence check runs only when _string.DyTrailingValue finds a value in this
		    // paper number.
		    long? paperNoTrailingDigits = _string.DyTrailingValue(paperNo);
		    
		    if (paperNoTrailingDigits != null)
		    {
			    int idx = _IEnumerable.IndexOf(vms, this);
			    
			    // A docket not yet in the store is treated as appended after the last one, so only
			    // the previous docket is compared.
			    if (idx < 0)
			    {
				    idx = vms.Length;
			    }
			    
			    if (idx > 0)
			    {
				    // The previous docket must end at one less and the next at one more. For
				    // example, after "A100", this one must end at 101, so "A102" warns. A
				    // neighbour with no paper number or no trailing value also warns, because the
				    // comparison with null is unequal.
				    isSeqMissing |= paperNoTrailingDigits != (vms[idx - 1].PaperNo != null ? _string.DyTrailingValue(vms[idx - 1].PaperNo) + 1 : null);
			    }
			    
			    if (idx < vms.Length - 1)
			    {
				    isSeqMissing |= paperNoTrailingDigits != (vms[idx + 1].PaperNo != null ? _string.DyTrailingValue(vms[idx + 1].PaperNo) - 1 : null);
			    }
		    }
		    
		    _List.DyAddIf(warningList, isSeqMissing, "Paper Nos. are not sequential");
	    }

	    _List.DyAddIf(errorList, IsProductVisible && Product == null, "Please select a Product");
	    _List.DyAddIf(errorList, IsQtyRequired && Quantity == null, "Please specify a Quantity");
	    // A zero quantity is exempt from the minimum only when quantity is optional. A null
	    // quantity passes both range checks because lifted comparisons with null are false.
	    _List.DyAddIf(errorList, !(!IsQtyRequired && Quantity == 0) && Quantity < AppSettings.Instance.DocketMinQty, $"Quantity must be {AppSettings.Instance.DocketMinQty} {UnitsDescription} or higher");
	    _List.DyAddIf(errorList, Quantity > AppSettings.Instance.DocketMaxQty, $"Quantity must be {AppSettings.Instance.DocketMaxQty} {UnitsDescription} or lower");
	    
	    // Weight becomes required only at run statuses ordered 1000 or later. A null status makes
	    // the lifted comparison false, so weight stays optional.
	    bool isRequired = RunVm.Run.RequireDocketKg && runStatus?.Order >= 1000;
	    
	    _List.DyAddIf(errorList, isRequired && Kg == null, "Please specify a Weight");
	    _List.DyAddIf(errorList, !(!isRequired && Kg == 0) && Kg < AppSettings.Instance.DocketMinKg, $"Weight must be {AppSettings.Instance.DocketMinKg} kg or higher");
	    _List.DyAddIf(errorList, Kg > AppSettings.Instance.DocketMaxKg, $"Weight must be {AppSettings.Instance.DocketMaxKg} kg or lower");
	    // % 1 keeps the fraction, so 1500.5 gives 0.5 and is rejected.
	    _List.DyAddIf(errorList, Kg.HasValue && Kg.Value % 1 != 0, "Weight must not have any decimals");
	    
	    _List.DyAddIf(errorList, IsJoRequired_SPECIES && Jo_SPECIES == null, "Species must be specified");
	    _List.DyAddIf(errorList, IsJoRequired_GRADE && Jo_GRADE == null, "Grade must be specified");
	    _List.DyAddIf(errorList, IsJoRequired_LENGTH && Jo_LENGTH == null, "Length must be specified");
	    AddErrors(errorList, Jo_CMPT, "Cmpt", JoStep_CMPT, IsJoRequired_CMPT, IsJoVisible_CMPT);
	    AddErrors(errorList, Jo_SET, "Set", JoStep_SET, IsJoRequired_SET, IsJoVisible_SET);
	    AddErrors(errorList, Jo_SRC_TEMP_C?.ToString(), "Source Temperature", JoStep_SRC_TEMP_C, IsJoRequired_SRC_TEMP_C, IsJoVisible_SRC_TEMP_C, AppSettings.Instance.DocketMinSrcTempC, AppSettings.Instance.DocketMaxSrcTempC);

	    errors = errorList.ToArray();
	    warnings = warningList.ToArray();
	    return errors.Length + warnings.Length == 0;
    }
    
    /// <summary>
    /// Blank or whitespace-only text counts as missing for the required check. The number, decimal
    /// and range checks run only when the field is visible, has text and has a step.
    /// </summary>
    private void AddErrors(List<string> errorList, string value, string name, double? step, bool isRequired, bool isVisible, double? min = null, double? max = null)
    {
	    value = value != null
		    ? _string.DyToNull(value.Trim())
		    : null;
	    
	    _List.DyAddIf(errorList, isRequired && value == null, name + " is required");
	    
	    if (isVisible && value != null && step != null)
	    {
		    if (!double.TryParse(value, out double d))
		    {
			    errorList.Add(name + " must be a number");
		    }
		    else
		    {
				// The step gives the allowed decimal places; for example, 0.01 gives -log10(0.01)
				// = 2, so 3.456 fails while 3.45 passes.
				int decimals = (int)-Math.Log10((double)step);
				
				_List.DyAddIf(errorList, Math.Round(d, decimals) != d, step == 1
					? name + " must not have any decimals"
					: $"{name} must not have more than {decimals} decimals");
			    
				// When min or max is null, the lifted comparison is false and no range error is
				// added.
				_List.DyAddIf(errorList, d < min, name + " is too low. Please contact your dispatcher");
				_List.DyAddIf(errorList, d > max, name + " is too high. Please contact your dispatcher");
		    }
	    }
    }
    
    #endregion

    #region Photos

    private async Task DoManagePhotosAsync()
    {
	    // Each call builds a new DocketPhotosVm over this instance for the photo page.
	    await PushAsync(DocketManagePhotosPage.Show(new DocketPhotosVm(this)));
    }

    #endregion

    #region Barcode
    
    private async Task DoShowBarcodeAsync()
    {
	    // Whitespace-only paper numbers count as missing.
	    if (string.IsNullOrWhiteSpace(PaperNo))
	    {
		    await DisplayAlertAsync("No Barcode", "To create a Barcode, please specify the Docket's Paper No.", "Ok");
		    return;
	    }
	    
	    // The barcode encodes PaperNo exactly as typed, in Code 128 format.
	    BarcodeVm vm = new BarcodeVm()
	    {
		    Format = BarcodeFormat.Code128,
		    Value = PaperNo,
	    };
	    
	    await PushModalAsync(BarcodePage.Show(vm));
    }
    
    #endregion
    
    #endregion
}
