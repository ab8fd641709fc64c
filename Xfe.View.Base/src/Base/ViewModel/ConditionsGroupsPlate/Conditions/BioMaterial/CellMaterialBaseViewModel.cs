/*
 * View model that edits one bio-material condition's cell line and links it to the cell line
 * catalog. Its properties read and write the condition's own CellLine object directly, so edits
 * change the condition immediately. Setting a thaw or preparation date also stamps the matching
 * offset with the current time. The catalog list is filled asynchronously and is refilled when a
 * new cell line file is created. Commands, gated by security permissions, either copy a catalog
 * entry into this condition or save a snapshot of it back to the catalog.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.BioMaterial
{
	public class CellMaterialBaseViewModel : ConditionBaseViewModel
	{
		/// <summary>
		/// Same instance as the condition's CellLine, not a copy, so every setter below mutates the
		/// condition itself.
		/// </summary>
		private readonly CellLine _cellModel;
		private ICatalogDataService _catalogDataService;

		[Import]
		protected ICatalogDataService CatalogDataService
		{
			// The service is resolved from the service locator on first read, unless MEF import
			// has already set it. Later reads reuse the cached field.
			get { return _catalogDataService ?? (_catalogDataService = ServiceLocator.Current.GetInstance<ICatalogDataService>()); }
			set { _catalogDataService = value; }
		}

		public ObservableCollection<CellLine> CellLines { get; private set; }

		public CellLine CellLine { get { return _cellModel; } }

		public DateTime? DateThawed
		{
			get { return _cellModel.Thawed; }
			set
			{
				if (_cellModel.Thawed == value) return;
				_cellModel.Thawed = value;
				// The offset records when the date was last edited. It is written before the
				// change notification is raised.
				DateThawedOffset = DateTimeOffset.Now;
				RaisePropertyChanged(() => DateThawed);
			}
		}

		public DateTimeOffset? DateThawedOffset
		{
			get { return _cellModel.ThawedOffset; }
			set { _cellModel.ThawedOffset = value; }
		}

		public decimal? PassageNumber
		{
			get { return _cellModel.Passage; }
			set
			{
				if (_cellModel.Passage == value) return;
				_cellModel.Passage = value;
				RaisePropertyChanged(() => PassageNumber);
			}
		}

		public string CellLineName
		{
			get { return _cellModel.CellLineName; }
			set
			{
				if (_cellModel.CellLineName == value) return;
				_cellModel.CellLineName = value;
				RaisePropertyChanged(() => CellLineName);
			}
		}

		public decimal? Seeding
		{
			get { return _cellModel.Seeding; }
			set
			{
				if (_cellModel.Seeding == value) return;
				_cellModel.Seeding = value;
				RaisePropertyChanged(() => Seeding);
			}
		}

		public string LotNumber
		{
			get { return _cellModel.Lot; }
			set
			{
				if (_cellModel.Lot == value) return;
				_cellModel.Lot = value;
				RaisePropertyChanged(() => LotNumber);
			}
		}

		public string Source
		{
			get { return _cellModel.Source; }
			set
			{
				if (_cellModel.Source == value) return;
				_cellModel.Source = value;
				RaisePropertyChanged(() => Source);
			}
		}

		public DateTime? PreparedOn
		{
			get { return _cellModel.PreparedOn; }
			set
			{
				if (_cellModel.PreparedOn == value) return;
				_cellModel.PreparedOn = value;
				// Same rule as DateThawed: editing the preparation date restamps its offset with
				// the current time.
				_cellModel.PreparedOnOffset = DateTimeOffset.Now;
				RaisePropertyChanged(() => PreparedOn);
			}
		}

		public DateTimeOffset? PreparedOnOffset { get { return _cellModel.PreparedOnOffset; }
			set { _cellModel.PreparedOnOffset = value; }
		}

		public string PreparedBy
		{
			get { return _cellModel.PreparedBy; }
			set
			{
				if (_cellModel.PreparedBy == value) return;
				_cellModel.PreparedBy = value;
				RaisePropertyChanged(() => PreparedBy);
			}
		}

		public string Supplements
		{
			get { return _cellModel.Supplements; }
			set
			{
				if (_cellModel.Supplements == value) return;
				_cellModel.Supplements = value;
				RaisePropertyChanged(() => Supplements);
			}
		}

		public CellMaterialBaseViewModel(IXfeAssay IXfeAssay, BioMaterialCondition cellMaterial)
			: base(IXfeAssay, cellMaterial)
		{
			_cellModel = cellMaterial.CellLine;

			CellLines = new ObservableCollection<CellLine>();
			// Each catalog cell line arrives through the AddCellLine callback, which marshals to
			// the UI thread before adding it. This first access also fills _catalogDataService,
			// which CheckIfExistInCatalog reads directly.
			CatalogDataService.Get<CellLine>(AddCellLine);

			SaveBioMaterialCommand = new RelayCommand(ExecuteSaveBioMaterial, CanSaveBioMaterial);
			SelectBioMaterialCommand = new RelayCommand(ExecuteSelectBioMaterial, CanSelectBioMaterial);

			Name = "Edit Cell Type";

			// Keeps CellLines in step when other parts of the application change the catalog.
			EventAggregator.GetEvent<CatalogItemChangeEvent>().Subscribe(RefreshList);
		}

		public void RefreshList(CatalogItemChangeEventArgs obj)
		{
			// The event may arrive off the UI thread. The call re-queues itself on the dispatcher
			// so the ObservableCollection is only touched there.
			if (NeedInvoke)
			{
				BeginInvoke(() => RefreshList(obj));
				return;
			}
			// Only newly created files in the CellLine catalog trigger a reload. Other change
			// types and other folders are ignored.
			if ("CellLine" == obj.SubDir && obj.ChangeType == WatcherChangeTypes.Created)
			{
				CellLines.Clear();
				CatalogDataService.Get<CellLine>(AddCellLine);
			}
		}

		public RelayCommand SelectBioMaterialCommand { get; private set; }
		/// <summary>
		/// Returns false when no security service is present, when permission is denied, or when
		/// the check throws; the exception is only handled and logged.
		/// </summary>
		public virtual bool CanSelectBioMaterial(object arg)
		{
			bool canDo = false;
			try
			{
				if (SecurityService != null && SecurityService.CanDo(Permission.PROT_BIO_SELECT))
				{
					canDo = true;
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
			return canDo;
		}
		public virtual void ExecuteSelectBioMaterial(object arg)
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteSelectBioMaterial;");

				// Only a CellLine argument has any effect; any other argument is silently ignored.
				var itm = arg as CellLine;
				if (itm != null)
				{
					SetCellLine(itm);
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}


		public RelayCommand SaveBioMaterialCommand { get; private set; }
		public virtual bool CanSaveBioMaterial(object arg)
		{
			bool canDo = false;
			try
			{
				if (SecurityService != null && SecurityService.CanDo(Permission.PROT_BIO_SAVE))
				{
					canDo = true;
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
			return canDo;
		}
		public virtual void ExecuteSaveBioMaterial(object arg)
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteSaveBioMaterial;");
				SaveBioMaterial();
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}
		public override void UpdateCommands()
		{
			base.UpdateCommands();
			// Only the save command is re-queried here; the select command's state is not
			// refreshed by this override.
			SaveBioMaterialCommand.OnCanExecuteChanged();
		}

		/// <summary>
		/// Builds a detached CellLine for saving to the catalog. The condition name becomes the
		/// catalog Name, and a null seeding becomes 0. For example, with Seeding null the saved
		/// model has Seeding 0.
		/// </summary>
		public CellLine GetModel()
		{
			var model = new CellLine();
			model.Name = ConditionName;
			model.CellLineName = CellLineName;
			model.Seeding = Seeding ?? 0;
			model.Source = Source;
			model.Lot = LotNumber;
			model.PreparedBy = this.PreparedBy;
			model.Passage = PassageNumber;
			model.PreparedOn = PreparedOn;
			model.PreparedOnOffset = PreparedOnOffset;
			model.Thawed = DateThawed;
			model.ThawedOffset = DateThawedOffset;
			return model;
		}

		/// <summary>
		/// Copies catalog values through this view model's setters, so each changed field raises
		/// PropertyChanged. Passage, dates and PreparedBy keep their current values.
		/// </summary>
		public void SetCellLine(CellLine itm)
		{
			try
			{
				ConditionName = itm.Name;
				CellLineName = itm.CellLineName;
				LotNumber = itm.Lot;
				Source = itm.Source;
				Supplements = itm.Supplements;
				Seeding = itm.Seeding;
			}
			catch (Exception exp)
			{
				ExceptionHelper.HandleException(exp);
			}
		}

		#region Cell Line

		/// <summary>
		/// Catalog callbacks may run on a worker thread, so the add is re-posted to the UI thread
		/// when needed.
		/// </summary>
		private void AddCellLine(CellLine cellLine)
		{
			if (NeedInvoke)
			{
				BeginInvoke(() => AddCellLine(cellLine));
				return;
			}
			CellLines.Add(cellLine);
		}

		/// <summary>
		/// Saves a snapshot from GetModel, not the live CellLine. SendEvent controls whether the
		/// catalog service is asked to publish a change event.
		/// </summary>
		protected void SaveBioMaterial(bool SendEvent = false)
		{
			CellLine element = GetModel();
			CatalogDataService.Save<CellLine>(element, SendEvent);
		}

		public bool HideAddButton
		{
			get { return true; }
		}

		#endregion


		#region IWizard Interface

		/// <summary>
		/// The Check If Exist In Catalog And Will Do The Catalog Load
		/// </summary>
		/// <param name="name">Cell line name</param>	 
		/// <returns>If Model Exist In Catalog</returns>
		public bool CheckIfExistInCatalog(string name)
		{
			// A probe CellLine carrying only the name and modification stamps is used for the
			// existence check. If the name exists, the method returns true whether or not the user
			// accepts the catalog content; accepting loads it through LoadElement. If the name
			// does not exist, the current data is saved to the catalog with an event, and the
			// method returns false.
			var cellLine = new CellLine();
			cellLine.Name = name;
			cellLine.ModifiedBy = Environment.UserName;
			cellLine.ModifiedOn = DateTime.Now;
			cellLine.ModifiedOnOffset = DateTimeOffset.Now;
			bool exist = _catalogDataService.Exist<CellLine>(cellLine);
			string question = "Cell line " + name + " exists in the Cell line catalog. Do you want to use the content of the catalog?";
			if (exist)
			{
				if (DialogService.Question("Cell Line Catalog", question, "Yes", "No"))
				{
					_catalogDataService.Get<CellLine>(cellLine, LoadElement);
				}
				return true;
			}
			else
			{
				SaveBioMaterial(true);
			}
			return false;
		}

		/// <summary>
		///		Save The Cell Line To Catalog
		/// </summary>
		public void SaveToCatalog()
		{
			// Always saves with SendEvent true, so catalog listeners, including RefreshList in
			// other instances, are notified.
			SaveBioMaterial(true);
		}

		#endregion

		#region User

		/// <summary>
		/// Reuses the select command's path, so a loaded catalog entry is applied with the same
		/// fields and exception handling as a user selection.
		/// </summary>
		protected void LoadElement(ILibraryElement contentElement)
		{
			var element = contentElement as CellLine;

			if (element != null)
			{
				ExecuteSelectBioMaterial(element);
			}
		}

		#endregion
	}
}
