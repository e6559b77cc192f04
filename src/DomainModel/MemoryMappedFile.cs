/*
 * Maps a byte range of a file into memory as a read-only view and hands out streams over RIFF
 * chunks found inside it. The constructor first tries to open an existing named section and
 * creates one from the file only when none exists. It then aligns the requested start down to the
 * system allocation granularity and maps just enough bytes to cover the request. GetRiffStream
 * checks a chunk header at an absolute file offset against that view and returns a stream that
 * reads straight from the mapped memory. Dispose unmaps the view, closes the section and closes
 * the file stream, and it also runs when construction fails part way.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security;
using System.IO;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using System.ComponentModel;

namespace Jaltavia.EditVoicepack.DomainModel
{
	namespace Gvp
	{
		internal class MemoryMappedFile : IDisposable
		{
			/// <summary>
			/// Granularity reported by GetSystemInfo; the view offset passed to MapViewOfFile must
			/// be a multiple of it.
			/// </summary>
			private uint allocationGranularity;
			private IntPtr memoryMappedFileHandle = IntPtr.Zero;
			private IntPtr memoryMappedViewHandle = IntPtr.Zero;
		
			private FileStream fileStream;

			/// <summary>
			/// Absolute file offset where the mapped view begins, aligned down to
			/// allocationGranularity; GetRiffStream subtracts it to turn file offsets into view
			/// offsets.
			/// </summary>
			private Int64 fileMapStart;
			/// <summary>
			/// Number of bytes mapped from fileMapStart: the alignment slack plus the requested
			/// length.
			/// </summary>
			private Int64 fileMapLength;
		
			private String fileName;

			public MemoryMappedFile(
					String fileName,
					String name,
					Int64 startIndex,
					Int64 length)
			{
				// Set only after every step succeeds, so the finally block can release whatever
				// handles were obtained before a failure.
				Boolean completed = false;

				this.fileName = fileName;
		
				try
				{
					// A section already created under this name is reused; in that case no file
					// stream is opened and fileStream stays null.
					this.memoryMappedFileHandle = Win32API.OpenFileMapping(
							Win32API.FileMapAccess.FileMapRead,
							false,
							name);

					if (this.memoryMappedFileHandle == IntPtr.Zero)
					{
						// Create the file stream
						this.fileStream = SystemAccess.CreateFileStream(fileName,
								FileMode.OpenOrCreate,
								FileAccess.Read,
								FileShare.ReadWrite,
								4096,
								FileOptions.None);

						// Allocate the memory section. A read-only section cannot be larger than
						// its file; a size of 0 makes it as large as the file.
						this.memoryMappedFileHandle = Win32API.CreateFileMapping(
								this.fileStream,
								Win32API.FileMapProtection.PageReadonly,
								0,
								name);
						// Win32Exception without arguments reads the last Win32 error, which the
						// import records because it declares SetLastError.
						if (this.memoryMappedFileHandle == IntPtr.Zero)
						{
							throw new Win32Exception();
						}
					}

					// Determine the allocation granularity for one page of memory - 4K pages is good enough for x64 I think
					Win32API.SYSTEM_INFO systemInfo = new Win32API.SYSTEM_INFO();
					Win32API.GetSystemInfo(ref systemInfo);

					this.allocationGranularity = systemInfo.AllocationGranularity;

					// Calculate a valid start index in the file that's a multiple of allocation granularity
					this.fileMapStart = (startIndex / this.allocationGranularity) * this.allocationGranularity;

					// The view runs from fileMapStart to the end of the bytes asked for: all bytes
					// of a view must lie within the section, which is only as large as the file.
					this.fileMapLength = startIndex - this.fileMapStart + length;

					// Example: startIndex 100000 and length 1000 with a granularity of 65536 give
					// fileMapStart 65536 and fileMapLength 100000 - 65536 + 1000 = 35464, so the
					// view still ends at byte 101000.
					this.memoryMappedViewHandle = Win32API.MapViewOfFile(
							this.memoryMappedFileHandle,
							Win32API.FileMapAccess.FileMapRead,
							this.fileMapStart,
							(int)this.fileMapLength);
					if (this.memoryMappedViewHandle == IntPtr.Zero)
					{
						throw new Win32Exception();
					}

					completed = true;
				}
				finally
				{
					// Dispose checks each handle before releasing it, so it can run on a
					// half-built object.
					if (!completed) Dispose();
				}
			}

			#region Public Methods

			/// <summary>
			/// Returns a read-only stream over a whole RIFF chunk, header included, starting at
			/// absoluteOffset in the file. The stream reads the mapped view directly, so it is
			/// usable only until this object is disposed and the view is unmapped.
			/// </summary>
			public unsafe Stream GetRiffStream(UInt32 absoluteOffset)
			{
				Int64 relativeOffset = (Int64)absoluteOffset - this.fileMapStart;
				// The 8-byte header (four-letter tag plus 32-bit size) must lie inside the view,
				// so offsets before fileMapStart or within 8 bytes of the view's end are rejected.
				if (relativeOffset < 0 || relativeOffset > this.fileMapLength - 8)
				{
					throw new FileLoadException(
							String.Format("No RIFF file found at location {0} in {1}.",
									absoluteOffset,
									this.fileName));
				}

				byte* ptr = (byte*)memoryMappedViewHandle.ToPointer() + relativeOffset;
				if (*ptr != 'R' || *(ptr + 1) != 'I' || *(ptr + 2) != 'F' || *(ptr + 3) != 'F')
				{
					throw new FileLoadException(
							String.Format("No RIFF file found at location {0} in {1}.",
									absoluteOffset,
									this.fileName));
				}
				
				// The size field is read as a little-endian 32-bit unsigned value; for example,
				// bytes 24 00 00 00 give 36, and adding the 8 header bytes gives a 44-byte chunk.
				Int64 dataSize = (Int64)(*(ptr + 4)) + ((Int64)(*(ptr + 5)) * 256) + ((Int64)(*(ptr + 6)) * 65536) + ((Int64)(*(ptr + 7)) * 16777216);
				dataSize += 8;

				// The whole chunk must fit between its start and the end of the view, otherwise
				// the stream would read past mapped memory.
				if (dataSize > this.fileMapLength - relativeOffset)
				{
					throw new FileLoadException(
							String.Format("RIFF file at location {0} in {1} extends beyond the mapped range.",
									absoluteOffset,
									this.fileName));
				}

				return new UnmanagedMemoryStream(ptr, dataSize, dataSize, FileAccess.Read);
			}

			#endregion

			#region IDisposable Members

			/// <summary>
			/// The view is unmapped before the section handle is closed, and the file stream is
			/// closed last. Handles are zeroed, so a second call skips them.
			/// </summary>
			public void Dispose()
			{
				if (this.memoryMappedViewHandle != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(this.memoryMappedViewHandle);
					this.memoryMappedViewHandle = IntPtr.Zero;
				}

				if (this.memoryMappedFileHandle != IntPtr.Zero)
				{
					Win32API.CloseHandle(this.memoryMappedFileHandle);
					this.memoryMappedFileHandle = IntPtr.Zero;
				}

				if (this.fileStream != null)
				{
					this.fileStream.Close();
				}
			}

			#endregion

			/// <summary>
			/// P/Invoke declarations for kernel32 file-mapping calls, with wrappers that split
			/// 64-bit sizes and offsets into the high and low 32-bit halves the native functions
			/// take.
			/// </summary>
			private sealed class Win32API
			{
				[Flags]
				internal enum FileMapAccess : uint
				{
					FileMapCopy = 0x0001,
					FileMapWrite= 0x0002,
					FileMapRead = 0x0004,
					FileMapAllAccess = 0x001f,
					fileMapExecute = 0x0020,
				}

				[Flags]
				internal enum FileMapProtection : uint
				{
					PageReadonly = 0x02,
					PageReadWrite = 0x04,
					PageWriteCopy = 0x08,
					PageExecuteRead = 0x20,
					PageExecuteReadWrite = 0x40,
					SectionCommit = 0x08000000,
					SectionImage = 0x01000000,
					SectionNoCache = 0x10000000,
					SectionReserve = 0x04000000,
				}

				[StructLayout(LayoutKind.Sequential, Pack = 1)]
				internal struct SYSTEM_INFO
				{
					public SYSTEM_INFO_UNION CpuInfo;
					public uint PageSize;
					public IntPtr MinimumApplicationAddress;
					public IntPtr MaximumApplicationAddress;
					public IntPtr ActiveProcessorMask;
					public uint NumberOfProcessors;
					public uint ProcessorType;
					public uint AllocationGranularity;
					public ushort ProcessorLevel;
					public ushort ProcessorRevision;
				}

				[StructLayout(LayoutKind.Explicit)]
				internal struct SYSTEM_INFO_UNION
				{
					[FieldOffset(0)]
					internal uint dwOemId;
					[FieldOffset(0)]
					internal ushort wProcessorArchitecture;
					[FieldOffset(2)]
					internal ushort wReserved;
				};

				[DllImport("kernel32", SetLastError = true)]
				internal static extern bool CloseHandle(
						IntPtr hFile);

				[DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
				private static extern IntPtr CreateFileMapping(
						IntPtr hFile,
						IntPtr lpAttributes,
						FileMapProtection flProtect,
						Int32 dwMaxSizeHi,
						Int32 dwMaxSizeLow,
						String lpName);

				/// <summary>
				/// Example of the split: 0x100000010 becomes hi 1 and low 0x10.
				/// </summary>
				internal static IntPtr CreateFileMapping(
						FileStream File,
						FileMapProtection flProtect,
						Int64 ddMaxSize,
						String lpName)
				{
					Int32 hi = (int)(ddMaxSize >> 32);
					Int32 low = (int)(ddMaxSize & 0xFFFFFFFF);

					return CreateFileMapping(
							File.SafeFileHandle.DangerousGetHandle(),
							IntPtr.Zero,
							flProtect,
							hi,
							low,
							lpName);
				}

				[DllImport("kernel32.dll")]
				internal static extern bool FlushViewOfFile(
						IntPtr lpBaseAddress,
						int dwNumberOfBytesToFlush);

				[DllImport("kernel32.dll")]
				internal static extern void GetSystemInfo(
						[MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

				[DllImport("kernel32.dll", SetLastError = true)]
				internal static extern IntPtr OpenFileMapping(
						FileMapAccess DesiredAccess, // access mode
						bool bInheritHandle, // inherit flag
						string lpName); // object name

				[DllImport("Kernel32", CharSet = CharSet.Auto, SetLastError = true)]
				private static extern IntPtr MapViewOfFile(
						IntPtr hFileMapping,
						FileMapAccess dwDesiredAccess,
						int dwFileOffsetHigh,
						int dwFileOffsetLow,
						int dwNumberOfBytesToMap);

				/// <summary>
				/// Splits the 64-bit offset the same way as the CreateFileMapping wrapper; callers
				/// pass an offset already aligned to the allocation granularity.
				/// </summary>
				internal static IntPtr MapViewOfFile(
						IntPtr hFileMapping,
						FileMapAccess dwDesiredAccess,
						Int64 ddFileOffset,
						Int32 dwNumberOfBytesToMap)
				{
					Int32 hi = (int)(ddFileOffset >> 32);
					Int32 low = (int)(ddFileOffset & 0xFFFFFFFF);

					return MapViewOfFile(hFileMapping, dwDesiredAccess, hi, low, dwNumberOfBytesToMap);
				}

				[DllImport("kernel32")]
				internal static extern bool UnmapViewOfFile(
						IntPtr lpBaseAddress);
			}
		}
	}
}
