/*
 * Checks that each instrument board and the barcode reader responds, and records the revisions
 * read for a report. MEF creates the test, and OnImportsSatisfied fills in its metadata. ResetTest
 * sizes the per-EO-board lists. DoTest probes the main board, then the boot-block and motor boards
 * on 8-well instruments only, then each EO board, then the barcode, setting a pass flag and a
 * revision for each. AnalyzeTestResults, GetResultDescription and DoReport all read those shared
 * flags. DoTest and DoReport index the EO lists by board number, so ResetTest must have filled
 * them for the current board count first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Client.Domain;

using Test.TestBase;

namespace Test.CommTest
{
	[Export(typeof(ITestInterface))]
	[ExportOrderMap("OverallSystemTest0")]
	public class CommTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
	{
		/// <summary>
		/// Prefixed with "CommTest." in GetExportTemplate, giving
		/// "CommTest.CommunicatioTestTemplateRedux.xlsx".
		/// </summary>
		private static readonly string ASSAY_TEMPLATE_FILE = "CommunicatioTestTemplateRedux.xlsx";
		/// <summary>
		/// A pass flag is set only when the matching probe returns a nonzero revision or a
		/// successful check, and a caught exception leaves it false.
		/// </summary>
		private bool _MainBoard;
		private bool _MainBoot;
		/// <summary>
		/// One flag per EO board: index k-1 holds board address k. It stays parallel to
		/// _EOBoardsRev.
		/// </summary>
		private List<bool> _EOBoards;
		private bool _Barcode;

		/// <summary>
		/// On instruments that are not 8-well, DoTest sets this and both boot flags to true without
		/// probing, so AnalyzeTestResults does not fail on them.
		/// </summary>
		private bool _Motor;
		private bool _MotorBoot;

		/// <summary>
		/// A revision of 0 is treated as no response by DoTest.
		/// </summary>
		private double _MainBoardRev;
		private double _MainBoardBootRev;
		private double _MotorRev;
		private double _MotorBootRev;
		/// <summary>
		/// Filled with one 0 per EO board by ResetTest, and overwritten in place by DoTest.
		/// </summary>
		private List<double> _EOBoardsRev;

		public void OnImportsSatisfied()
		{
			//These two values of type GUID and something should always be declared on every test/protocol.
			//They provide vital information about the test
			Id = (new Guid("{EF9C3602-C5AC-402A-BF6F-0D4139A7FC6D}"));
			// Id and Version are set together here with the rest of the metadata, when MEF has
			// satisfied the imports.
			Version = 1.5;

			//Name and description of the test/protocol. Description needs to be as detailed as possible 
			//to describe what the testing/protocol is actually doing 
			Name = "Communication";
			Description = "This test will check if the Main board, the EO boards and the Barcode are communicating properly. Basic commands are send to the boards and if the boards does not respond, an error is recorded.";
			ShortDescription = "pass/fail test to verify all system modules are communicating.";

			FullTestDescription.Add("This test will check if the Main board, the EO boards and the Barcode are communicating properly.");
			FullTestDescription.Add("communicating properly. Basic commands are send to the boards and if the boards does not respond,");
			FullTestDescription.Add("an error is recorded.");
			FullTestDescription.Add("1.Read and record revision of main board BootBlock. Only(XFp).");
			FullTestDescription.Add("2.Read and record revision of main board.");
			FullTestDescription.Add("3.Read and record revision number of each EO Board that should be in the specified instrument type.");
			FullTestDescription.Add("4.Try to talk to the Barcode and record if it is responding.");

			MandatorySuccess = true;

			Priority = 1.0;
			Type = "Communication";
		    // Adds eight instrument descriptors, one call each.
		    InstrumentList.Add(InstrumentDescriptor.uInventa);
		    InstrumentList.Add(InstrumentDescriptor.Aurora);
		    InstrumentList.Add(InstrumentDescriptor.BASE);
		    InstrumentList.Add(InstrumentDescriptor.Cirrus);
		    InstrumentList.Add(InstrumentDescriptor.Galaxy);
		    InstrumentList.Add(InstrumentDescriptor.ACPCR);
		    InstrumentList.Add(InstrumentDescriptor.Eclipse8W);
		    InstrumentList.Add(InstrumentDescriptor.Eclipse8C);

			// Created empty here. ResetTest adds one entry per EO board, and the index accesses in
			// DoTest and DoReport rely on that.
			_EOBoards = new List<bool>();
			_EOBoardsRev = new List<double>();

			//Setting to false will makes this test hidden to the user.
			Released = true;

			//Setting to true will make this test appear if the appropiate instrument rules are not in place
			//and will require the user to input data (username, pass, sku, etc).
			NeedUser = false;

			//Duration of this test in time. Use it if you are able to estimate the time it takes to finish the test.
			Duration = TimeSpan.FromSeconds(5);
		}

		public override void Dispose()
		{
			base.Dispose();
			// Clears the per-board lists after the base disposal, so a later use needs ResetTest
			// to refill them.
			_EOBoards.Clear(); 
			_EOBoardsRev.Clear();
		}

		public override void LoadStyles()
		{
			base.LoadStyles();
		}

		public override string GetExportTemplate()
		{
			// Resolves the template name under a "CommTest." prefix.
			return "CommTest." + ASSAY_TEMPLATE_FILE;
		}

		public override void InitializeTest(MIRONO.Infrastructure.Instrument.Controller.IInstrumentController Controller, bool FromUtility)
		{
			// Runs only while the instance is not yet initialized, so repeated calls keep the
			// first setup.
			if (!Initialized)
			{
				base.InitializeTest(Controller, FromUtility);
                // Both Eclipse descriptors turn AvailableInUtility off, whatever the value of
                // FromUtility.
                if (Controller.ControllerCommunication.InstrumentDescriptor == InstrumentDescriptor.Eclipse8W 
                                || Controller.ControllerCommunication.InstrumentDescriptor == InstrumentDescriptor.Eclipse8C)
                {
                    this.AvailableInUtility = false;
                }

            }
		}

		public override void DoTest(Object Data)
		{
			// When BeginTest returns true, the method returns before any probe and without calling
			// CompleteTest.
			if(BeginTest(true))
				 return;

			// Counts the progress steps: the main board plus the barcode make 2, and 8-well
			// instruments add 3 for the boot blocks and motor board. With 4 EO boards on an 8-well
			// instrument, total = 9: main is 1, main boot 2, motor 3, motor boot 4, EO boards 5 to
			// 8, barcode 9.
			int total = Controller.ControllerEO.NumEOBoards + 2;
			if(Controller.ControllerCommunication.NumberOfWells == 8)
				total = total + 3;

			int x = 1;

			try
			{
				// Each probe is wrapped so that an exception only reports the step as failing and
				// never stops the sequence.
				_MainBoardRev = Controller.ControllerCommunication.FirmwareRevision;
				if (_MainBoardRev != 0)
				{
					SetTestProgress("Main Board Test", x, total, true);
					_MainBoard = true;
				}
				else
				{
					SetTestProgress("Main Board Test", x, total, false);
				}
			}
			catch
			{
				SetTestProgress("Main Board Test", x, total, false);
			}

			// An abort returns without CompleteTest, leaving the flags of the remaining steps
			// false.
			if(CheckAbort())
				return;

			x = x + 1;

			if(Controller.ControllerCommunication.NumberOfWells == 8)
			{
				try
				{
					// The boot-block revision is only read on 8-well instruments, through a named
					// special property cast to double.
					_MainBoardBootRev = (double)Controller.ControllerMonitoring.GetSpecialProperty("MainBootBlockRevision");
					if (_MainBoardBootRev != 0)
					{
						SetTestProgress("Main Board Boot Block Test", x, total, true);
						_MainBoot = true;
					}
					else
					{
						SetTestProgress("Main Board Boot Block Test", x, total, false);
					}
				}
				catch
				{
					SetTestProgress("Main Board Boot Block Test", x, total, false);
				}

				if(CheckAbort())
					return;

				x = x + 1;

				try
				{
					// A zero or failing motor revision ends the test at once through CompleteTest.
					// The EO boards and the barcode are then never probed, so their flags stay
					// false and the result is Failed.
					_MotorRev = (double)Controller.ControllerMotor.GetSpecialProperty("MotorBoardRevision", MotorAxis.X);
					if (_MotorRev != 0)
					{
						SetTestProgress("Motor Board Test", x, total, true);
						_Motor = true;
					}
					else
					{
						SetTestProgress("Motor Board Test", x, total, false);
						// Since this is the most requisite board or that makes the instrument not working, stop this test
						CompleteTest();
                        return;
					}
				}
				catch
				{
					SetTestProgress("Motor Board Test", x, total, false);
					// Since this is the most requisite board or that makes the instrument not working, stop this test
					CompleteTest();
					return;
				}

				if(CheckAbort())
					return;

				x = x + 1;

				try
				{
					// Only recorded and reported: neither this flag nor _MainBoot is checked by
					// AnalyzeTestResults or GetResultDescription.
					_MotorBootRev = (double)Controller.ControllerMotor.GetSpecialProperty("MotorBootBlockRevision", MotorAxis.X);
					if (_MotorBootRev != 0)
					{
						SetTestProgress("Motor Board Boot Block Test", x, total, true);
						_MotorBoot = true;
					}
					else
					{
						SetTestProgress("Motor Board Boot Block Tes", x, total, false);
					}
				}
				catch
				{
					SetTestProgress("Motor Board Boot Block Tes", x, total, false);
				}

				if (CheckAbort())
					return;

				x = x + 1;
			}
			else
			{
				_Motor = true;
				_MainBoot = true;
				_MotorBoot = true;
			}
			// Loops k from 1 to NumEOBoards, using k as the board address and k-1 as the list
			// index. Unlike the other steps, x is incremented before the abort check.
			for (int k = 1; k < Controller.ControllerEO.NumEOBoards + 1; k++)
			{
				try
				{
					// If ResetTest has not sized the list, this assignment throws, and the catch
					// reports the board as failing.
					_EOBoardsRev[k - 1] = Controller.ControllerCommunication.GetEOFirmwareRevision((BoardAddress)k);
					if (_EOBoardsRev[k - 1] != 0)
					{
						SetTestProgress("EO Board " + k.ToString() + "", x, total, true);
						_EOBoards[k-1] = true;
					}
					else
					{
						SetTestProgress("EO Board " + k.ToString() + "", x, total, false);
					}
				}
				catch
				{
					SetTestProgress("EO Board " + k.ToString() + "", x, total, false);
				}
				
				x = x + 1;

				if(CheckAbort())
					return;
			}

			try
			{
				// The barcode passes only when CheckConnection returns true. No revision is read
				// for it.
				if (Controller.ControllerBarcode.CheckConnection())
				{
					SetTestProgress("Barcode Test", x, total, true);
					_Barcode = true;
				}
				else
				{
					SetTestProgress("Barcode Test", x, total, false);
				}
			}
			catch
			{
				SetTestProgress("Barcode Test", x, total, false);
			}

			// Reached only when no abort and no early motor-board stop happened.
			CompleteTest();
		}

		public override void ResetTest()
		{
			base.ResetTest();
			// Clears all flags and revisions, then rebuilds the EO lists from the current board
			// count, so a changed board count is picked up on each reset.
			_MainBoard = false;_EOBoards.Clear();
			_Barcode = false;_EOBoardsRev.Clear();
			_Motor = false;_MotorRev = 0;
			_MainBoardRev = 0;_MainBoot = false;_MainBoardBootRev = 0;_MotorBootRev = 0; _MotorBoot  = false;

			for (int i = 0; i < Controller.ControllerEO.NumEOBoards; i++)
			{
				_EOBoards.Add(false);
				_EOBoardsRev.Add(0);
			}
		}

		public override void DoReport()
		{
			// The overall result goes into the FINAL_RESULT cell, and ResultDescription goes into
			// column 4 of the same row.
			DefinedNameVal Final = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
			
			// Result values outside these four, such as None, leave the result cell unwritten.
			if (Result == TestResult.Passed)
				Xlsxwrapper.SetValue(Final.SheetName, Final.StartColumn, uint.Parse(Final.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
			else if (Result == TestResult.Failed)
				Xlsxwrapper.SetValue(Final.SheetName, Final.StartColumn, uint.Parse(Final.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
			else if (Result == TestResult.Aborted)
				Xlsxwrapper.SetValue(Final.SheetName, Final.StartColumn, uint.Parse(Final.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
			else if (Result == TestResult.NotStarted)
				Xlsxwrapper.SetValue(Final.SheetName, Final.StartColumn, uint.Parse(Final.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);

			
			Xlsxwrapper.SetValue(Final.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(Final.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

			// Aborted and NotStarted runs get only the summary row, with no per-board table.
			if (Result == TestResult.Aborted || Result == TestResult.NotStarted)
				return;

			DefinedNameVal Board = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_RESULT");
			DefinedNameVal Rev = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_REV");
			DefinedNameVal FinalTable = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_FINAL");

			string SheetName = Board.SheetName;
			// Rows are written in the same order DoTest probes: main board, the three 8-well rows,
			// the EO boards, then the barcode.
			uint Row = uint.Parse(Board.StartRow);

            Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "Main Board", StyleMap["CENTER_GRID_STYLE"]);
			Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, _MainBoardRev, StyleMap["REVISION_STYLE"]);
			if (_MainBoard)
				Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
			else
			{
				// A board that did not pass gets FAILED only when the whole test failed. Otherwise
				// its status cell is left blank.
				if(Result == TestResult.Failed)
					Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
			}
			Row = Row + 1;

			// The boot-block and motor rows appear only for 8-well instruments, matching the extra
			// steps in DoTest.
			if(Controller.ControllerCommunication.NumberOfWells == 8)
			{
				// For XFp
				Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "Main Board Boot Block", StyleMap["CENTER_GRID_STYLE"]);
				Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, _MainBoardBootRev, StyleMap["REVISION_STYLE"]);
				if (_MainBoot)
					Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
				else
				{
					if (Result == TestResult.Failed)
						Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
				}
				Row = Row + 1;

                Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "Motor Board", StyleMap["CENTER_GRID_STYLE"]);
				Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, _MotorRev, StyleMap["REVISION_STYLE"]);
				if (_Motor)
					Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
				else
				{
					if (Result == TestResult.Failed)
						Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
				}
				Row = Row + 1;

                Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "Motor Board Boot Block", StyleMap["CENTER_GRID_STYLE"]);
				Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, _MotorBootRev, StyleMap["REVISION_STYLE"]);
				if (_MotorBoot)
					Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
				else
				{
					if (Result == TestResult.Failed)
						Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
				}
				Row = Row + 1;
			}

			for (int i = 1; i < Controller.ControllerEO.NumEOBoards + 1; i++)
			{
				Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "EO Board " + i.ToString(), StyleMap["CENTER_GRID_STYLE"]);
				// Indexes the EO lists directly with no try block, so they must hold at least
				// NumEOBoards entries here.
				Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, _EOBoardsRev[i - 1], StyleMap["REVISION_STYLE"]);
				if (_EOBoards[i - 1])
					Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
				else
				{
					if (Result == TestResult.Failed)
						Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
				}
				Row = Row + 1;
			}
            
            Xlsxwrapper.SetValue(SheetName, Board.StartColumn, Row, "Barcode", StyleMap["CENTER_GRID_STYLE"]);
			// The barcode has no revision, so its revision cell gets an empty string.
			Xlsxwrapper.SetValue(SheetName, Rev.StartColumn, Row, "", StyleMap["CENTER_GRID_STYLE"]);
			
            if (_Barcode)
				Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            else
            {
                if (Result == TestResult.Failed)
				    Xlsxwrapper.SetValue(SheetName, FinalTable.StartColumn, Row, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }            
		}

		public override string GetResultDescription()
		{
			// A test with no result yet gives an empty description.
			if (Result == TestResult.None)
				return "";

			if (Result == TestResult.Aborted)
				return "Test aborted";

			// Builds the text component by component and returns at the first one not responding.
			// For example, a main revision of 3 with EO board 1 failing gives "Main Board OK Rev:
			// 3 - EO Board 1 Not responding."
			string strRes = string.Empty;
			if (!_MainBoard)
			{
				strRes = "Main Board Not responding.";
				return strRes;
			}
			else
				strRes = "Main Board OK Rev: " + _MainBoardRev.ToString() + " - ";

			// Only the motor board is described on 8-well instruments. The boot blocks never
			// appear in this text.
			if(Controller.ControllerCommunication.NumberOfWells == 8)
			{
				if(!_Motor)
				{
					strRes += "Motor Board Not responding.";
					return strRes;
				}
				else
					strRes = strRes + "Motor Board OK Rev: " + _MotorRev.ToString() + " - ";
			}

			int i = 1;
			// Walks the flags list rather than NumEOBoards, so the text follows however many
			// entries ResetTest added.
			foreach (bool res in _EOBoards)
			{
				if (!res)
				{
					strRes = strRes + "EO Board " + i.ToString() + " Not responding.";
					return strRes;
				}
				else
					strRes = strRes + "EO Board " + i.ToString() + " OK Rev: " + _EOBoardsRev[i-1].ToString() + " - ";
				i++;
			}
			if (!_Barcode)
			{
				strRes = strRes + "Barcode Not responding.";
				return strRes;
			}
			else
				strRes = strRes + "Barcode OK";

			return strRes;
		}

		public override TestResult AnalyzeTestResults()
		{
			// Fails if the main board or barcode is down, if the motor board is down on an 8-well
			// instrument, or if any EO board is down. The boot-block flags do not affect the
			// result.
			if (!_MainBoard || !_Barcode)
				return TestResult.Failed;

			if (Controller.ControllerCommunication.NumberOfWells == 8 && !_Motor)
                return TestResult.Failed;

			// An empty EO list adds no failure, so the result then rests on the other boards
			// alone.
			foreach(bool current in _EOBoards)
			{
				if (!current)
					return TestResult.Failed;
			}
            return TestResult.Passed;
		}
	}
}
