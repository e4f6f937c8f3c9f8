/*
 * Brings this node's error-condition and error-exception definitions, and on multi-instance nodes
 * its INI files, in line with what the central side holds. Update picks one of two sources by
 * INIAgentENV.UseIntelligence: a direct database read through the owner record loaded in the
 * constructor, or calls through UCSWebProxy. Both paths first fetch four define numbers and
 * compare each with the number stored in INIDefineUp. Only a category whose number differs is
 * fetched again and saved. The web path then replaces the INI file set under a service-stop mutex,
 * keeping a backup to restore from, and it is the only path that calls the before and after
 * callbacks.
 */
using System;
using System.ServiceProcess;
//
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Central;
using lorrevia.com.UCS.Common;
using lorrevia.com.UCS.Leading;
using lorrevia.com.UCS.WebGate;
//
namespace lorrevia.com.UCS.CentralUnit
{
	/// <summary>
	/// One instance is bound to one service base, which receives all log messages; the owner record
	/// is fixed at construction.
	/// </summary>
	public class Leading_CloudSetting
	{
		//----------------------------------------------------------------------
		//
		//		Delegate Methods
		//
		//----------------------------------------------------------------------
		#region Delegate Methods...
		//
		public delegate void BeforeUpdate();
		/// <summary>
		/// Callbacks passed to Update. Only the web path calls them, around the INI file
		/// replacement. Once the backup has been attempted, AfterUpdate runs on every exit from it:
		/// success, failure or exception.
		/// </summary>
		public delegate void AfterUpdate();
		//
		#endregion
		//----------------------------------------------------------------------
		//
		//		Valiables
		//
		//----------------------------------------------------------------------
		#region Valiables...
		//
		private UCSLeadingSRVBase m_UCSLeadingSRVBase;
		/// <summary>
		/// Owner row read once in the constructor, and only when UseIntelligence is set; otherwise
		/// it stays null. Only the database path reads it, to open its owner-scoped connection.
		/// </summary>
		private TBLOwner m_TBLOwner;
		//
		#endregion
		//----------------------------------------------------------------------
		//
		//		public プロシージャ
		//
		//----------------------------------------------------------------------
		#region パブリック プロシージャ...
		//
		public Leading_CloudSetting(UCSLeadingSRVBase inUCSLeadingSRVBase)
		{
			m_UCSLeadingSRVBase = inUCSLeadingSRVBase;
			//
			if (INIAgentENV.UseIntelligence) {
				// The common connection serves only to look up the owner by INIAgentENV.OwnerID
				// and is disposed right after; later database work opens its own owner-scoped
				// connection.
				using (UCSDBConnectCommon UCSDBConnectCommon = new UCSDBConnectCommon(UCSEnvironments.LeadingServiceName)) {
					m_TBLOwner = TBLOwner.GetTBLOwner(UCSDBConnectCommon, INIAgentENV.OwnerID);
				}
			}
		}
		//
		#endregion
		//----------------------------------------------------------------------
		//
		//		プロシージャの定義
		//
		//----------------------------------------------------------------------
		#region パブリック プロシージャ...
		//
		/// <summary>
		/// 集中管理装置 - 下り
		/// </summary>
		public void Update(BeforeUpdate inBeforeUpdate, AfterUpdate inAfterUpdate)
		{
			// The flag is read again here, so the database path runs only when m_TBLOwner was
			// loaded at construction, as long as the flag reads the same as it did then.
			if (INIAgentENV.UseIntelligence) {
				doUpdate_DB();
			} else {
				doUpdate_Web(inBeforeUpdate, inAfterUpdate);
			}
		}
		//
		//----------------------------------------------------------------------
		//		private プロシージャ
		//----------------------------------------------------------------------
		private void doUpdate_DB()
		{
			try {
				// A new owner-scoped connection is opened for each update and disposed when all
				// four categories are done or one of them throws.
				using (UCSDBConnectOwner UCSDBConnectOwner = new UCSDBConnectOwner(UCSEnvironments.LeadingServiceName, m_TBLOwner)) {
					int DefineNumber_Node_ErrorCondition;
					int DefineNumber_Node_ErrorExcept;
					int DefineNumber_Owner_ErrorCondition;
					int DefineNumber_Owner_ErrorExcept;
					// One query returns the current define numbers of all four categories, which
					// the helpers below compare with the locally saved numbers.
					ErrorConditionDBAccess.GetDefineNumbers(UCSDBConnectOwner, INIAgentENV.NodeID, out DefineNumber_Node_ErrorCondition, out DefineNumber_Node_ErrorExcept, out DefineNumber_Owner_ErrorCondition, out DefineNumber_Owner_ErrorExcept);
					//
					TBLNode TBLNode = TBLNode.GetTBLNode(UCSDBConnectOwner, INIAgentENV.NodeID);
					// A missing node row is raised as a UserException. Unlike a SqlException it is
					// not caught below, so it reaches the caller of Update.
					if (TBLNode == null) {
						throw new UserException("TBLNode Not Found : " + INIAgentENV.OwnerCD + "/" + INIAgentENV.NodeID);
					}
					//
					doDefineNumber_Node_ErrorCondition_DB(UCSDBConnectOwner, TBLNode, DefineNumber_Node_ErrorCondition);
					doDefineNumber_Node_ErrorExcept_DB(UCSDBConnectOwner, TBLNode, DefineNumber_Node_ErrorExcept);
					doDefineNumber_Owner_ErrorCondition_DB(UCSDBConnectOwner, TBLNode, DefineNumber_Owner_ErrorCondition);
					doDefineNumber_Owner_ErrorExcept_DB(UCSDBConnectOwner, TBLNode, DefineNumber_Owner_ErrorExcept);
				}
			} catch (System.Data.SqlClient.SqlException ex) {
				// Database errors are only logged as a warning, so a failed poll does not end the
				// service. Categories not yet saved keep their old number and are tried again on
				// the next Update.
				m_UCSLeadingSRVBase.WriteWarningMessage(9985, UserException.GetExceptionMessage(ex));
			} catch {
				// Any other exception passes unchanged to the caller.
				throw;
			}
		}
		//
		private bool doDefineNumber_Node_ErrorCondition_DB(UCSDBConnectOwner inUCSDBConnectOwner, TBLNode inTBLNode, int inDefineNumber_Node_ErrorCondition)
		{
			// Equal numbers mean the saved node conditions are current. For example, stored 7 and
			// database 7 returns false with no further query, while database 8 reads and saves the
			// full set.
			if (INIDefineUp.DefineNumber_Node_ErrorCondition == inDefineNumber_Node_ErrorCondition) {
				return false;
			} else {
				// The definition rows are read inside an owner transaction opened on the shared
				// connection, which is released once the save has finished.
				using (UCSDBTransactionOwner UCSDBTransactionOwner = new UCSDBTransactionOwner(inUCSDBConnectOwner)) {
					int DefineNumber_Node_ErrorCondition;
					string[] DefineOptionType;
					string[] DefineConditionKind;
					string[] DefineConditionLevelCondition;
					string[] DefineConditionCode;
					string[] DefineConditionLevelUpper1;
					string[] DefineConditionLevelUpper2;
					string[] DefineAUX1;
					string[] DefineAUX2;
					string[] DefineAUX3;
					// The node ID selects the node-level rows. The fetched set carries its own
					// define number, and that is the number saved, not the one passed in.
					ErrorConditionDBAccess.GetErrorConditions(UCSDBTransactionOwner, INIAgentENV.NodeID, inTBLNode, out DefineNumber_Node_ErrorCondition, out DefineOptionType, out DefineConditionKind, out DefineConditionLevelCondition,
						out DefineConditionCode, out DefineConditionLevelUpper1, out DefineConditionLevelUpper2, out DefineAUX1, out DefineAUX2, out DefineAUX3);
					// Returns true, with an information message, only when the save reports
					// success; a failed save returns false without a message.
					if (!INIDefineUp.Save_ErrorCondition_Node(DefineNumber_Node_ErrorCondition, DefineOptionType, DefineConditionKind, DefineConditionLevelCondition, DefineConditionCode,
						DefineConditionLevelUpper1, DefineConditionLevelUpper2, DefineAUX1, DefineAUX2, DefineAUX3)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5110);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Node_ErrorExcept_DB(UCSDBConnectOwner inUCSDBConnectOwner, TBLNode inTBLNode, int inDefineNumber_Node_ErrorExcept)
		{
			// Same skip rule as the node conditions, applied to the node exception number.
			if (INIDefineUp.DefineNumber_Node_ErrorExcept == inDefineNumber_Node_ErrorExcept) {
				return false;
			} else {
				using (UCSDBTransactionOwner UCSDBTransactionOwner = new UCSDBTransactionOwner(inUCSDBConnectOwner)) {
					int DefineNumber_Node_ErrorExcept;
					string[] DefineConditionKind;
					string[] DefineConditionCode;
					// Exceptions store only kinds and codes, fetched by node ID.
					ErrorConditionDBAccess.GetErrorExcepts(UCSDBTransactionOwner, INIAgentENV.NodeID, inTBLNode, out DefineNumber_Node_ErrorExcept, out DefineConditionKind, out DefineConditionCode);
					if (!INIDefineUp.Save_ErrorExcept_Node(DefineNumber_Node_ErrorExcept, DefineConditionKind, DefineConditionCode)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5120);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Owner_ErrorCondition_DB(UCSDBConnectOwner inUCSDBConnectOwner, TBLNode inTBLNode, int inDefineNumber_Owner_ErrorCondition)
		{
			// Same skip rule, applied to the owner-level condition number.
			if (INIDefineUp.DefineNumber_Owner_ErrorCondition == inDefineNumber_Owner_ErrorCondition) {
				return false;
			} else {
				using (UCSDBTransactionOwner UCSDBTransactionOwner = new UCSDBTransactionOwner(inUCSDBConnectOwner)) {
					int DefineNumber_Owner_ErrorCondition;
					string[] DefineOptionType;
					string[] DefineConditionKind;
					string[] DefineConditionLevelCondition;
					string[] DefineConditionCode;
					string[] DefineConditionLevelUpper1;
					string[] DefineConditionLevelUpper2;
					string[] DefineAUX1;
					string[] DefineAUX2;
					string[] DefineAUX3;
					// An empty node ID is passed where the node variants pass INIAgentENV.NodeID,
					// and the result is saved through the owner-level store.
					ErrorConditionDBAccess.GetErrorConditions(UCSDBTransactionOwner, string.Empty, inTBLNode, out DefineNumber_Owner_ErrorCondition, out DefineOptionType, out DefineConditionKind, out DefineConditionLevelCondition,
						out DefineConditionCode, out DefineConditionLevelUpper1, out DefineConditionLevelUpper2, out DefineAUX1, out DefineAUX2, out DefineAUX3);
					if (!INIDefineUp.Save_ErrorCondition_Owner(DefineNumber_Owner_ErrorCondition, DefineOptionType, DefineConditionKind, DefineConditionLevelCondition, DefineConditionCode,
						DefineConditionLevelUpper1, DefineConditionLevelUpper2, DefineAUX1, DefineAUX2, DefineAUX3)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5130);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Owner_ErrorExcept_DB(UCSDBConnectOwner inUCSDBConnectOwner, TBLNode inTBLNode, int inDefineNumber_Owner_ErrorExcept)
		{
			// Same skip rule, applied to the owner-level exception number.
			if (INIDefineUp.DefineNumber_Owner_ErrorExcept == inDefineNumber_Owner_ErrorExcept) {
				return false;
			} else {
				using (UCSDBTransactionOwner UCSDBTransactionOwner = new UCSDBTransactionOwner(inUCSDBConnectOwner)) {
					int DefineNumber_Owner_ErrorExcept;
					string[] DefineConditionKind;
					string[] DefineConditionCode;
					// An empty node ID again selects the owner-level exception rows.
					ErrorConditionDBAccess.GetErrorExcepts(UCSDBTransactionOwner, String.Empty, inTBLNode, out DefineNumber_Owner_ErrorExcept, out DefineConditionKind, out DefineConditionCode);
					if (!INIDefineUp.Save_ErrorExcept_Owner(DefineNumber_Owner_ErrorExcept, DefineConditionKind, DefineConditionCode)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5140);
						return true;
					}
				}
			}
		}
		//
		private void doUpdate_Web(BeforeUpdate inBeforeUpdate, AfterUpdate inAfterUpdate)
		{
			// One proxy serves all web calls of this update and is disposed at the end.
			using (UCSWebProxy UCSWebProxy = new UCSWebProxy()) {
				int INIFileUploadNumber;
				int DefineNumber_Node_ErrorCondition;
				int DefineNumber_Node_ErrorExcept;
				int DefineNumber_Owner_ErrorCondition;
				int DefineNumber_Owner_ErrorExcept;
				// If the define numbers cannot be read, a warning with the proxy's ResultMessage
				// is logged and nothing is updated, INI files included.
				if (!UCSWebProxy.GetDefineNumbers(out INIFileUploadNumber, out DefineNumber_Node_ErrorCondition, out DefineNumber_Node_ErrorExcept, out DefineNumber_Owner_ErrorCondition, out DefineNumber_Owner_ErrorExcept)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9981, UCSWebProxy.ResultMessage);
					return;
				}
				//
				doDefineNumber_Node_ErrorCondition_Web(UCSWebProxy, DefineNumber_Node_ErrorCondition);
				doDefineNumber_Node_ErrorExcept_Web(UCSWebProxy, DefineNumber_Node_ErrorExcept);
				doDefineNumber_Owner_ErrorCondition_Web(UCSWebProxy, DefineNumber_Owner_ErrorCondition);
				doDefineNumber_Owner_ErrorExcept_Web(UCSWebProxy, DefineNumber_Owner_ErrorExcept);
				doINIFile_Web(inBeforeUpdate, inAfterUpdate, UCSWebProxy, INIFileUploadNumber);
			}
		}
		//
		private bool doDefineNumber_Node_ErrorCondition_Web(UCSWebProxy inUCSWebProxy, int inDefineNumber_Node_ErrorCondition)
		{
			if (INIDefineUp.DefineNumber_Node_ErrorCondition == inDefineNumber_Node_ErrorCondition) {
				return false;
			} else {
				int DefineNumber_Node_ErrorCondition;
				string[] DefineOptionType;
				string[] DefineConditionKind;
				string[] DefineConditionLevelCondition;
				string[] DefineConditionCode;
				string[] DefineConditionLevelUpper1;
				string[] DefineConditionLevelUpper2;
				string[] DefineAUX1;
				string[] DefineAUX2;
				string[] DefineAUX3;
				// On failure the proxy's ResultMessage goes into a warning and the stored set is
				// left untouched.
				if (!inUCSWebProxy.GetErrorConditions(
					INIAgentENV.NodeID,
					out DefineNumber_Node_ErrorCondition,
					out DefineOptionType,
					out DefineConditionKind,
					out DefineConditionLevelCondition,
					out DefineConditionCode,
					out DefineConditionLevelUpper1,
					out DefineConditionLevelUpper2,
					out DefineAUX1,
					out DefineAUX2,
					out DefineAUX3)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9983, inUCSWebProxy.ResultMessage);
					return false;
				} else {
					// As in the database path, the define number saved is the one returned with
					// the rows.
					if (!INIDefineUp.Save_ErrorCondition_Node(DefineNumber_Node_ErrorCondition, DefineOptionType, DefineConditionKind, DefineConditionLevelCondition, DefineConditionCode,
						DefineConditionLevelUpper1, DefineConditionLevelUpper2, DefineAUX1, DefineAUX2, DefineAUX3)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5110);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Node_ErrorExcept_Web(UCSWebProxy inUCSWebProxy, int inDefineNumber_Node_ErrorExcept)
		{
			if (INIDefineUp.DefineNumber_Node_ErrorExcept == inDefineNumber_Node_ErrorExcept) {
				return false;
			} else {
				int DefineNumber_Node_ErrorExcept;
				string[] DefineConditionKind;
				string[] DefineConditionCode;
				// Node exceptions are requested by node ID, and the proxy's ResultMessage is
				// logged on failure.
				if (!inUCSWebProxy.GetErrorExcepts(
					INIAgentENV.NodeID,
					out DefineNumber_Node_ErrorExcept,
					out DefineConditionKind,
					out DefineConditionCode)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9984, inUCSWebProxy.ResultMessage);
					return false;
				} else {
					if (!INIDefineUp.Save_ErrorExcept_Node(DefineNumber_Node_ErrorExcept, DefineConditionKind, DefineConditionCode)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5120);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Owner_ErrorCondition_Web(UCSWebProxy inUCSWebProxy, int inDefineNumber_Owner_ErrorCondition)
		{
			if (INIDefineUp.DefineNumber_Owner_ErrorCondition == inDefineNumber_Owner_ErrorCondition) {
				return false;
			} else {
				int DefineNumber_Owner_ErrorCondition;
				string[] DefineOptionType;
				string[] DefineConditionKind;
				string[] DefineConditionLevelCondition;
				string[] DefineConditionCode;
				string[] DefineConditionLevelUpper1;
				string[] DefineConditionLevelUpper2;
				string[] DefineAUX1;
				string[] DefineAUX2;
				string[] DefineAUX3;
				// An empty ID asks for the owner-level conditions instead of the node's.
				if (!inUCSWebProxy.GetErrorConditions(
					String.Empty,
					out DefineNumber_Owner_ErrorCondition,
					out DefineOptionType,
					out DefineConditionKind,
					out DefineConditionLevelCondition,
					out DefineConditionCode,
					out DefineConditionLevelUpper1,
					out DefineConditionLevelUpper2,
					out DefineAUX1,
					out DefineAUX2,
					out DefineAUX3)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9983, inUCSWebProxy.ResultMessage);
					return false;
				} else {
					if (!INIDefineUp.Save_ErrorCondition_Owner(DefineNumber_Owner_ErrorCondition, DefineOptionType, DefineConditionKind, DefineConditionLevelCondition, DefineConditionCode,
						DefineConditionLevelUpper1, DefineConditionLevelUpper2, DefineAUX1, DefineAUX2, DefineAUX3)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5130);
						return true;
					}
				}
			}
		}
		//
		private bool doDefineNumber_Owner_ErrorExcept_Web(UCSWebProxy inUCSWebProxy, int inDefineNumber_Owner_ErrorExcept)
		{
			if (INIDefineUp.DefineNumber_Owner_ErrorExcept == inDefineNumber_Owner_ErrorExcept) {
				return false;
			} else {
				int DefineNumber_Owner_ErrorExcept;
				string[] DefineConditionKind;
				string[] DefineConditionCode;
				// An empty ID asks for the owner-level exceptions.
				if (!inUCSWebProxy.GetErrorExcepts(
					String.Empty,
					out DefineNumber_Owner_ErrorExcept,
					out DefineConditionKind,
					out DefineConditionCode)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9984, inUCSWebProxy.ResultMessage);
					return false;
				} else {
					if (!INIDefineUp.Save_ErrorExcept_Owner(DefineNumber_Owner_ErrorExcept, DefineConditionKind, DefineConditionCode)) {
						return false;
					} else {
						m_UCSLeadingSRVBase.WriteInformationMessage(5140);
						return true;
					}
				}
			}
		}
		//
		private bool doINIFile_Web(BeforeUpdate inBeforeUpdate, AfterUpdate inAfterUpdate, UCSWebProxy inUCSWebProxy, int inINIFileUploadNumber)
		{
			// INI files are taken over only on multi-instance nodes; other nodes return false at
			// once.
			if (!INIAgentENV.IsMultiInstanceNode) {
				return false;
			}
			// The upload number works like a define number: equal means the local INI files
			// already come from this upload.
			if (INIDefineUp.INIFileUploadNumber == inINIFileUploadNumber) {
				return false;
			} else {
				int INIFileUploadNumber;
				string[] CDATAInformations;
				// GetINIFile returns its own upload number, and that is the number saved after a
				// successful import.
				if (!inUCSWebProxy.GetINIFile(out INIFileUploadNumber, out CDATAInformations)) {
					m_UCSLeadingSRVBase.WriteWarningMessage(9982, inUCSWebProxy.ResultMessage);
					return false;
				}
				// An upload number of -1, or an empty file list, is treated as nothing to import.
				// Either one ends before any file, callback or mutex is touched.
				if (INIFileUploadNumber == -1) {
					return false;
				}
				if (CDATAInformations.Length == 0) {
					return false;
				}
				m_UCSLeadingSRVBase.WriteInformationMessage(4110);
				// The mutex named by UCSServiceStop_MutexString is held across the callbacks,
				// backup, import and restore, and released before the notifications below.
				using (WaitMutex WaitMutex = new WaitMutex(UCSEnvironments.UCSServiceStop_MutexString)) {
					// BeforeUpdate runs inside the mutex. If it throws, no backup is made and
					// AfterUpdate is not called.
					if (inBeforeUpdate != null) {
						inBeforeUpdate();
					}
					// The backup is taken before anything is written, so every failure branch
					// below can restore the previous files. A failed backup runs the after
					// callback before the error goes up, as the finally below would.
					BackupMethod BackupMethod = new BackupMethod(UCSEnvironments.BRGEnvironments.INIFileFolderPath);
					try {
						BackupMethod.BackupFiles();
					} catch {
						if (inAfterUpdate != null) {
							inAfterUpdate();
						}
						throw;
					}
					m_UCSLeadingSRVBase.WriteInformationMessage(4111, BackupMethod.BackupFolderPath);
					try {
						// All files arrive as strings and are imported in one call; the result
						// decides between keeping them and restoring the backup.
						INIFileImportResult INIFileImportResult = INIExportFileBase.ImportINIFileStrings(CDATAInformations);
						if (INIFileImportResult == INIFileImportResult.Sucesssd) {
							m_UCSLeadingSRVBase.WriteInformationMessage(4120);
						} else if (INIFileImportResult == INIFileImportResult.NotEqualSequence || INIFileImportResult == INIFileImportResult.Failed) {
							m_UCSLeadingSRVBase.WriteErrorMessage(4130, INIFileImportResult.ToString());
							int Result = BackupMethod.RestoreFiles();
							// The count from RestoreFiles is written with thousands separators;
							// for example, 1234 becomes 1,234.
							m_UCSLeadingSRVBase.WriteWarningMessage(4190, Result.ToString("#,##0"));
							return false;
						} else {
							m_UCSLeadingSRVBase.WriteErrorMessage(4140, INIFileImportResult.ToString());
							int Result = BackupMethod.RestoreFiles();
							m_UCSLeadingSRVBase.WriteWarningMessage(4190, Result.ToString("#,##0"));
							return false;
						}
						//
						INIDefineUp.Save_INIFileUploadNumber(INIFileUploadNumber);
					} catch (System.Exception ex) {
						m_UCSLeadingSRVBase.WriteErrorMessage(4150, lorrevia.com.Bridge.Common.UserException.GetExceptionMessage(ex));
						int Result = BackupMethod.RestoreFiles();
						m_UCSLeadingSRVBase.WriteWarningMessage(4190, Result.ToString("#,##0"));
						return false;
					} finally {
						if (inAfterUpdate != null) {
							inAfterUpdate();
						}
					}
				}
				//
				m_UCSLeadingSRVBase.WriteWarningMessage(5190);
				if (INILeadingNotification.UseCloudSetting && m_UCSLeadingSRVBase.WriteMonitorDirect(m_UCSLeadingSRVBase.BRGLogWriter.Resource.GetMessage(5190)) == Agent.AGTBase.MonitorResult.CentralServiceStopComplete) {
					// A second warning is logged only when the monitor answers
					// CentralServiceStopComplete.
					m_UCSLeadingSRVBase.WriteWarningMessage(5191);
				}
				//
				return true;
			}
		}
		//
		#endregion
	}
}
