using System;
using System.Collections.Generic;
using CALSARIX.Transactions;
using CALSARIX.Devices;
using System.IO;
using log4net;
using CALSARIX.Webdav;

namespace CALSARIX.FileSystem
{

	/// <summary>
	/// File system async.
	/// </summary>
	public class FileSystemAsync
	{
		private static readonly ILog logger = LogManager.GetLogger ("FileSystemAsync");

		LocalDevice localDevice;
		Device device;
		RemoteServices remoteServices;

		IFileSystem fileSystem;

		/// <summary>
		/// Initializes a new instance of the <see cref="CALSARIX.FileSystem.FileSystemAsync"/> class.
		/// </summary>
		/// <param name="localDevice">Local device.</param>
		/// <param name="device">Device.</param>
		public FileSystemAsync(LocalDevice localDevice, Device device) {
			this.localDevice = localDevice;
			this.device = device;
			this.remoteServices  = new RemoteServices (localDevice, device);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CALSARIX.FileSystem.FileSystemAsync"/> class.
		/// </summary>
		/// <param name="localDevice">Local device.</param>
		/// <param name="device">Device.</param>
		/// <param name="fileSystem">File System.</param>
		public FileSystemAsync(LocalDevice localDevice, Device device, IFileSystem fileSystem) {
			this.localDevice = localDevice;
			this.device = device;
			this.fileSystem = fileSystem;
		}

		/// <summary>
		/// List directory.
		/// </summary>
		/// <param name="dir">Dir.</param>
		public LsTransaction Ls(string dir) {
			return (LsTransaction) localDevice.TransactionManager.AddOutgoingTransaction (new LsTransaction(this, device,
				dir));
		}		
		
		/// <summary>
		/// Gets the file transaction.
		/// </summary>
		/// <returns>The file transaction.</returns>
		/// <param name="fileItem">File item.</param>
		/// <param name="outFile">Out file.</param>
		public GetFileTransaction GetFile(FileItem fileItem, string outFile) {
			if (fileItem.IsDirectory) {
				throw new ArgumentException (fileItem.ToString() + " is directory");
			}
			return GetFile(fileItem.RelativeUri, outFile);
		}
		
		/// <summary>
		/// Gets the file transaction.
		/// </summary>
		/// <returns>The file transaction.</returns>
		/// <param name="relativeUri">Relative uri.</param>
		/// <param name="outFile">Out file.</param>
		public GetFileTransaction GetFile(string relativeUri, string outFile) {
			return (GetFileTransaction) localDevice.TransactionManager.AddOutgoingTransaction (new GetFileTransaction(this, device,
				relativeUri, outFile));
		}

		/// <summary>
		/// News the get file transaction batch.
		/// </summary>
		/// <returns>The get file transaction batch.</returns>
		public GetFileTransactionBatch NewGetFileTransactionBatch() {
			return new GetFileTransactionBatch (localDevice, device);
		}

		/// <summary>
		/// Gets the file transaction.
		/// </summary>
		/// <returns>The file transaction.</returns>
		/// <param name="transactionBatch">Transaction batch.</param>
		/// <param name="item">Item.</param>
		/// <param name="outFile">Out file.</param>
		public GetFileTransaction GetFile(GetFileTransactionBatch transactionBatch, FileItem item, string outFile) {
			return GetFile (transactionBatch, item.RelativeUri, outFile);			
		}

		/// <summary>
		/// Gets the file transaction.
		/// </summary>
		/// <returns>The file transaction.</returns>
		/// <param name="transactionBatch">Transaction batch.</param>
		/// <param name="relativeUri">Relative uri.</param>
		/// <param name="outFile">Out file.</param>
		public GetFileTransaction GetFile(GetFileTransactionBatch transactionBatch, string relativeUri, string outFile) {			
			return (GetFileTransaction) localDevice.TransactionManager.AddOutgoingTransaction (new GetFileTransaction(transactionBatch, this, device,
				relativeUri, outFile));
		}

		/// <summary>
		/// Gets the folder transaction.
		/// </summary>
		/// <returns>The folder transaction.</returns>
		/// <param name="fileItem">File item.</param>
		/// <param name="outDir">Out dir.</param>
		public GetFolderTransaction GetFolder(FileItem fileItem, string outDir) {			
			return GetFolder(fileItem.RelativeUri, outDir);
		}

		/// <summary>
		/// Gets the folder transaction.
		/// </summary>
		/// <returns>The folder transaction.</returns>
		/// <param name="relativeUri">Relative uri.</param>
		/// <param name="outDir">Out dir.</param>
		public GetFolderTransaction GetFolder(string relativeUri, string outDir) {
			return GetFolder (null, relativeUri, outDir);
		}

		/// <summary>
		/// Gets the folder transaction.
		/// </summary>
		/// <returns>The folder transaction.</returns>
		/// <param name="transactionBatch">Transaction batch.</param>
		/// <param name="item">Item.</param>
		/// <param name="outDir">Out dir.</param>
		public GetFolderTransaction GetFolder(GetFileTransactionBatch transactionBatch, FileItem item, string outDir) {
			return GetFolder (transactionBatch, item.RelativeUri, outDir);
		}

		/// <summary>
		/// Gets the folder transaction.
		/// </summary>
		/// <returns>The folder transaction.</returns>
		/// <param name="transactionBatch">Transaction batch.</param>
		/// <param name="relativeUri">Relative uri.</param>
		/// <param name="outDir">Out dir.</param>
		public GetFolderTransaction GetFolder(GetFileTransactionBatch transactionBatch, string relativeUri, string outDir) {
			GetFolderTransaction transaction = new GetFolderTransaction(transactionBatch, this, device,
				relativeUri, outDir);
			localDevice.TransactionManager.AddOutgoingTransaction (transaction);
			return transaction;
		}

		public IFileSystem FileSystem { 
			get { return fileSystem; }
		}

		private void OpenDeviceFileSystem() {
			if (remoteServices != null) {				
				logger.Debug("OpenDeviceFileSystem: using DeviceServicesAccessor");
				lock(remoteServices) {
					if (fileSystem == null) {						
						logger.Debug("OpenDeviceFileSystem: opening remote file system");
						fileSystem = remoteServices.OpenDeviceFileSystem ();
					}				
				}
			}
		}

		/// <summary>
		/// Close this instance.
		/// </summary>
		public void Close(){
			// Close only if opened
			if (fileSystem != null) {
				if (localDevice != null) {
					localDevice.TransactionManager.LongRunningOp (() => {
						fileSystem.Close ();
					});
				} else {
					fileSystem.Close ();
				}
			}
		}

		/// <summary>
		/// Ls transaction.
		/// </summary>
		public class LsTransaction : OutgoingTransaction {
			FileSystemAsync fileSystemAsync;
			string dir;

			internal LsTransaction (FileSystemAsync fileSystemAsync, Device device, string dir) : base (device) {				
				this.fileSystemAsync = fileSystemAsync;				
				this.dir = dir;
				Id = fileSystemAsync.GetHashCode() + ":" + (Device != null ? Device.Id : "") 
					+ ":" + dir;
			}

			/// <see cref="CALSARIX.Transactions.OutgoingTransaction"/>
			public override object DoPerform() {				
				fileSystemAsync.OpenDeviceFileSystem ();
				return fileSystemAsync.fileSystem.Ls (dir);
			}

			protected override void DoCancel() {
				LongRunningOp (() => {
					if (fileSystemAsync.fileSystem != null) {
						fileSystemAsync.fileSystem.CancelLs (dir);
					}
				});				
			}

			protected override void HandleDeviceRemoved ()
			{
				if (fileSystemAsync.fileSystem != null) {
					fileSystemAsync.fileSystem.CancelLs (dir);
				}	
			}
		}

		/// <summary>
		/// Get file transaction batch.
		/// </summary>
		public class GetFileTransactionBatch : OutgoingTransactionBatch {

			/// <summary>
			/// Initializes a new instance of the <see cref="CALSARIX.FileSystem.FileSystemAsync.GetFileTransactionBatch"/> class.
			/// </summary>
			/// <param name="localDevice">Local device.</param>
			/// <param name="device">Device.</param>
			public GetFileTransactionBatch (LocalDevice localDevice, Device device) : base(
			"getFile:" + localDevice.DeviceInfo.DeviceId + ":" + device.Id + ":"
				+ Guid.NewGuid().ToString(), localDevice, device) {
			}

			protected override void PreAction ()
			{
			}

			protected override void PostAction ()
			{
			}

			protected override void Error (Exception e)
			{
			}

			protected override bool AcceptTransaction (Transaction transaction)
			{
				return transaction is GetFileTransaction || transaction is GetFolderTransaction;
			}
		}

		/// <summary>
		/// Get file async transaction.
		/// </summary>
		public class GetFileTransaction : OutgoingTransaction {
			FileSystemAsync fileSystemAsync;
			string relativeUri;
			string outFile;

			internal GetFileTransaction(FileSystemAsync fileSystemAsync, Device device, string relativeUri, string outFile) : this (null, fileSystemAsync, device, relativeUri, outFile){}

			internal GetFileTransaction (OutgoingTransactionBatch transactionBatch, FileSystemAsync fileSystemAsync, Device device, string relativeUri, string outFile) : base (device, transactionBatch) {
				this.fileSystemAsync = fileSystemAsync;				
				this.relativeUri = relativeUri;
				this.outFile = outFile;				
				this.ObjectName = outFile;
				Id = fileSystemAsync.GetHashCode() + ":" + (Device != null ? Device.Id : "") 
					+ ":" + relativeUri;
			}

			/// <see cref="CALSARIX.Transactions.OutgoingTransaction"/>
			public override object DoPerform() {
				Message = "Initializing";
				fileSystemAsync.OpenDeviceFileSystem ();
				Message = "";
				return fileSystemAsync.fileSystem.GetFile (relativeUri, outFile, (value, total) => {
					FireProgress(value, total);
				});
			}

			protected override void DoCancel() {				
				LongRunningOp (() => {					
					if (fileSystemAsync.fileSystem != null) {
						fileSystemAsync.fileSystem.CancelGetFile (relativeUri);
					}
				});				
			}

			protected override void HandleDeviceRemoved ()
			{
				if (fileSystemAsync.fileSystem != null) {
					fileSystemAsync.fileSystem.CancelGetFile (relativeUri);
				}
			}

		}

		/// <summary>
		/// Get folder async transaction.
		/// </summary>
		public class GetFolderTransaction : OutgoingTransaction {
			FileSystemAsync fileSystemAsync;
			string relativeUri;
			string outDir;
			string fileRelativeUri;

			long totalSize;
			long progress;

			internal GetFolderTransaction (FileSystemAsync fileSystemAsync, Device device, string relativeUri, string outDir) : this(null, fileSystemAsync, device, relativeUri, outDir){
			}

			internal GetFolderTransaction (OutgoingTransactionBatch transactionBatch, FileSystemAsync fileSystemAsync, Device device, string relativeUri, string outDir) : base (device, transactionBatch) {
				this.fileSystemAsync = fileSystemAsync;				
				this.relativeUri = relativeUri;
				this.outDir = outDir;				
				this.ObjectName = outDir;
				Id = fileSystemAsync.GetHashCode() + ":" + (Device != null ? Device.Id : "") 
					+ ":" + relativeUri;
			}

			/// <see cref="CALSARIX.Transactions.OutgoingTransaction"/>
			public override object DoPerform() {
				Message = "Initializing";
				fileSystemAsync.OpenDeviceFileSystem ();
				Message = "";
				totalSize = CalcDirectoryTotalSize (relativeUri);
				if (State != TransactionState.Started) {
					return null;
				}
				Message = "Copy";
				CopyDirectory (relativeUri, outDir);
				return null;
			}

			private void CopyDirectory (string relativeUri, string outDir) {
				FileItem[] items = fileSystemAsync.fileSystem.Ls (relativeUri);				
				if (!Directory.Exists (outDir)) {
					Directory.CreateDirectory (outDir);
				}
				foreach (FileItem item in items) {
					string itemPath = GetChildPath (outDir, item.DisplayName);
					if (itemPath == null) {
						logger.Warn ("CopyDirectory: skipping item outside of " + outDir + ": " + item.DisplayName);
						continue;
					}
					if (item.IsDirectory) {
						CopyDirectory (item.RelativeUri, itemPath);
					} else {
						if (State != TransactionState.Started) {
							return;
						}
						fileRelativeUri = item.RelativeUri;
						Message = item.DisplayName;
						fileSystemAsync.fileSystem.GetFile (item.RelativeUri, itemPath, (value, total) => {
							FireProgress(progress + value, totalSize);
						});
						progress += item.Size;
					}
				}
			}

			private static string GetChildPath(string dir, string name) {
				string path = dir + "\\" + name;
				string baseFull = Path.GetFullPath (dir).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					+ Path.DirectorySeparatorChar;
				string full = Path.GetFullPath (path);
				if (!full.StartsWith (baseFull, StringComparison.OrdinalIgnoreCase)) {
					return null;
				}
				return path;
			}

			private long CalcDirectoryTotalSize(string relativeUri) {
				FileItem[] items = fileSystemAsync.fileSystem.Ls (relativeUri);
				long total = GetTotalSize (items);
				foreach (FileItem item in items) {
					if (State != TransactionState.Started) {
						break;
					}					
					if (item.IsDirectory) {
						total += CalcDirectoryTotalSize (item.RelativeUri);
					}
				}
				return total;
			}

			private static long GetTotalSize(FileItem[] items) {
				long total = 0;
				foreach (FileItem item in items) {
					total += item.Size;
				}
				return total;
			}

			protected override void DoCancel() {
				LongRunningOp (() => {					
					if (fileSystemAsync.fileSystem != null) {
						fileSystemAsync.fileSystem.CancelGetFile (fileRelativeUri);
					}
				});				
			}

			protected override void HandleDeviceRemoved ()
			{
				if (fileSystemAsync.fileSystem != null) {
					fileSystemAsync.fileSystem.CancelGetFile (fileRelativeUri);
				}
			}
		}
	}
}
