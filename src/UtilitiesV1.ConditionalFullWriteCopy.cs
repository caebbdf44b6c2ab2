/*
 * Downloads a file in chained steps, with each step stopping the chain when the one before it
 * returns a ChoiceMessage failure. First it tries to delete the directory keyed by requestGuid,
 * then it reads the response's ETag and Content-Length and records them in app state. Next it
 * writes the response to disk and verifies the file against the header size, or against the
 * written byte count when there is no header. Finally it logs DownloadComplete. The two sequence
 * classes build the small string maps used as tracking metadata for these log calls.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using static Utilities;

namespace Addon.Common
{
	public static partial class UtilitiesV1
	{
		/// <summary>
		/// Lazy two-item sequence that yields ("request_guid", guid text) and then ("etag", s), and
		/// is used to build the metadata map for the etag log entry.
		/// </summary>
		[CompilationMapping(SourceConstructFlags.Closure)]
		[Serializable]
		internal sealed class EtagMetadataSequence : GeneratedSequenceBase<Tuple<string, string>>
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Guid requestGuid;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public string s;

			/// <summary>
			/// Resume state: 0 means not started, 1 means the guid pair has been yielded, 2 means
			/// the etag pair has been yielded, and 3 means finished or closed.
			/// </summary>
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public int pc;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Tuple<string, string> current;

			public EtagMetadataSequence(Guid requestGuid, string s, int pc, Tuple<string, string> current)
			{
				this.requestGuid = requestGuid;
				this.s = s;
				this.pc = pc;
				this.current = current;
			}

			/// <summary>
			/// Each call returns 1 with the next pair in current, or 0 with current cleared once
			/// the sequence is done; the next argument is never assigned because this sequence
			/// never hands off to a nested one.
			/// </summary>
			public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
			{
				switch (pc)
				{
				case 1:
					pc = 2;
					current = new Tuple<string, string>("etag", s);
					return 1;
				// After the second pair the state moves to 3, so any later call also ends with 0
				// and does not yield again.
				case 2:
					pc = 3;
					break;
				case 3:
					break;
				// State 0 (or any other unexpected value) starts the sequence; a null format in
				// Guid.ToString gives the default hyphenated form, and the invariant culture keeps
				// the text the same on every machine.
				default:
					pc = 1;
					current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
					return 1;
				}
				current = null;
				return 0;
			}

			/// <summary>
			/// Closing jumps straight to the finished state, so a half-read sequence yields nothing
			/// more.
			/// </summary>
			public override void Close()
			{
				pc = 3;
			}

			/// <summary>
			/// Returning false tells the base class that disposal needs no cleanup beyond Close.
			/// </summary>
			public override bool CheckClose
			{
				get
				{
					return false;
				}
			}

			[DebuggerNonUserCode]
			public override Tuple<string, string> LastGenerated
			{
				get
				{
					return current;
				}
			}

			/// <summary>
			/// Each new enumeration restarts from state 0 with a null current, so the same instance
			/// can be enumerated again from the first pair.
			/// </summary>
			[DebuggerNonUserCode]
			public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
			{
				return new UtilitiesV1.EtagMetadataSequence(requestGuid, s, 0, (Tuple<string, string>)null);
			}
		}

		/// <summary>
		/// Same state machine as EtagMetadataSequence, but it yields ("size", size) first and
		/// ("request_guid", guid text) second. The order does not matter to callers, because the
		/// pairs are loaded into an FSharpMap, which orders entries by key.
		/// </summary>
		[CompilationMapping(SourceConstructFlags.Closure)]
		[Serializable]
		internal sealed class SizeMetadataSequence : GeneratedSequenceBase<Tuple<string, string>>
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Guid requestGuid;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public long size;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public int pc;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Tuple<string, string> current;

			public SizeMetadataSequence(Guid requestGuid, long size, int pc, Tuple<string, string> current)
			{
				this.requestGuid = requestGuid;
				this.size = size;
				this.pc = pc;
				this.current = current;
			}

			public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
			{
				switch (pc)
				{
				case 1:
					pc = 2;
					current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
					return 1;
				case 2:
					pc = 3;
					break;
				case 3:
					break;
				default:
					pc = 1;
					// The size is formatted with the invariant culture, so 1048576 becomes
					// "1048576" with no group separators.
					current = new Tuple<string, string>("size", size.ToString(CultureInfo.InvariantCulture));
					return 1;
				}
				current = null;
				return 0;
			}

			public override void Close()
			{
				pc = 3;
			}

			public override bool CheckClose
			{
				get
				{
					return false;
				}
			}

			[DebuggerNonUserCode]
			public override Tuple<string, string> LastGenerated
			{
				get
				{
					return current;
				}
			}

			[DebuggerNonUserCode]
			public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
			{
				return new UtilitiesV1.SizeMetadataSequence(requestGuid, size, 0, (Tuple<string, string>)null);
			}
		}

		/// <summary>
		/// Final step of the chain: it logs DownloadComplete and always returns success, so it
		/// never turns a finished download into a failure.
		/// </summary>
		[Serializable]
		internal sealed class LogDownloadComplete : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpOption<FSharpMap<string, string>> metaData;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public HttpResponseMessage response;

			[DebuggerNonUserCode]
			internal LogDownloadComplete(FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
			{
				this.logAndTrack = logAndTrack;
				this.metaData = metaData;
				this.response = response;
			}

			public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
			{
				FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> track = this.logAndTrack;
				AddonActionStrings action = AddonActionStrings.DownloadComplete;
				HttpStatusCode statusCode = this.response.StatusCode;
				// The status text is the enum name in lower case, so 200 is logged as "ok" and 206
				// as "partialcontent". The metadata passed along is the caller's, not a map built
				// here.
				FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(track, action, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), this.metaData, LogLevel.Info);
				return Utilities.either.Return<Unit, ChoiceMessage>(null);
			}
		}

		/// <summary>
		/// Step that runs after the write succeeds. It receives the byte count that WriteToDisk
		/// returned and checks the file on disk before completion is logged.
		/// </summary>
		[Serializable]
		internal sealed class VerifyWrittenFile : FSharpFunc<long, FSharpChoice<Unit, ChoiceMessage>>
		{
			public IAppStateDataStoreAdapterV1 appstate;

			public ResumeDownloaderResources downloaderResources;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public IDownloadResumeHelper mDownLoaderHelper;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Guid requestGuid;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpOption<FSharpMap<string, string>> metaData;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public HttpResponseMessage response;

			/// <summary>
			/// Content-Length taken from the response. When it is present, it takes priority over
			/// the written byte count as the expected size.
			/// </summary>
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpOption<long> sizeHeader;

			[DebuggerNonUserCode]
			internal VerifyWrittenFile(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response, FSharpOption<long> sizeHeader)
			{
				this.appstate = appstate;
				this.downloaderResources = downloaderResources;
				this.mDownLoaderHelper = mDownLoaderHelper;
				this.logAndTrack = logAndTrack;
				this.requestGuid = requestGuid;
				this.metaData = metaData;
				this.response = response;
				this.sizeHeader = sizeHeader;
			}

			public override FSharpChoice<Unit, ChoiceMessage> Invoke(long writtenSize)
			{
				FSharpx.Choice.EitherBuilder builder = Utilities.either;
				FSharpChoice<Unit, ChoiceMessage> inp;
				// With a header size, the file is verified against that size, and nothing is
				// stored in app state here, since SaveHeadersAndWrite already handled the header
				// value.
				if (this.sizeHeader != null)
				{
					FSharpOption<long> fSharpOption = this.sizeHeader;
					inp = this.mDownLoaderHelper.VerifyFile(fSharpOption.Value, this.requestGuid, this.downloaderResources.bjp, this.downloaderResources.bjq, this.logAndTrack);
				}
				else
				{
					// Without a header, the written count becomes the size of record: it is logged
					// with size and request_guid metadata and saved under the bjs key before
					// verification, so it stays stored even if VerifyFile then fails.
					FSharpMap<string, string> sizeMetadata = new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>)new UtilitiesV1.SizeMetadataSequence(this.requestGuid, writtenSize, 0, (Tuple<string, string>)null));
					FSharpOption<FSharpMap<string, string>> sizeMetadataOption = FSharpOption<FSharpMap<string, string>>.Some(sizeMetadata);
					FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(this.logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), sizeMetadataOption, LogLevel.Info);
					this.appstate.AddEntry(this.downloaderResources.bjs, writtenSize.ToString(CultureInfo.InvariantCulture));
					inp = this.mDownLoaderHelper.VerifyFile(writtenSize, this.requestGuid, this.downloaderResources.bjp, this.downloaderResources.bjq, this.logAndTrack);
				}
				// Completion is logged only when VerifyFile succeeds; a verification failure is
				// returned unchanged.
				return builder.Bind<Unit, ChoiceMessage, Unit>(inp, new UtilitiesV1.LogDownloadComplete(this.logAndTrack, this.metaData, this.response));
			}
		}

		/// <summary>
		/// Step that runs after the directory delete succeeds. It captures the ETag and
		/// Content-Length, records them, and only then starts the disk write.
		/// </summary>
		[Serializable]
		internal sealed class SaveHeadersAndWrite : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
		{
			public IAppStateDataStoreAdapterV1 appstate;

			public ResumeDownloaderResources downloaderResources;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public IDownloadResumeHelper mDownLoaderHelper;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Guid requestGuid;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpOption<FSharpMap<string, string>> metaData;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public HttpResponseMessage response;

			[DebuggerNonUserCode]
			internal SaveHeadersAndWrite(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
			{
				this.appstate = appstate;
				this.downloaderResources = downloaderResources;
				this.mDownLoaderHelper = mDownLoaderHelper;
				this.logAndTrack = logAndTrack;
				this.requestGuid = requestGuid;
				this.metaData = metaData;
				this.response = response;
			}

			public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
			{
				string etagText;
				// A missing ETag header shows up as a null reference here, so any exception while
				// reading it counts as having no etag.
				try
				{
					etagText = this.response.Headers.ETag.Tag;
				}
				catch (Exception)
				{
					etagText = null;
				}
				FSharpOption<string> etag;
				// An empty tag is treated the same as a missing one, so an empty value is never
				// stored.
				if (!string.IsNullOrEmpty(etagText))
				{
					etag = FSharpOption<string>.Some(etagText);
				}
				else
				{
					etag = null;
				}
				FSharpOption<long> sizeHeader;
				// Content-Length is optional, and OfNullable maps a null length to None; any
				// exception while reading the content headers also gives None.
				try
				{
					sizeHeader = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
				}
				catch (Exception)
				{
					sizeHeader = null;
				}
				// The size is turned into text and then into a metadata map only when a header
				// length exists; with None, sizeMetadata stays None.
				FSharpOption<FSharpMap<string, string>> sizeMetadata = OptionModule.Map<string, FSharpMap<string, string>>(new UtilitiesV1.arn(this.requestGuid), OptionModule.Map<long, string>(new UtilitiesV1.aro(), sizeHeader));
				// Hands the header size, as text, to arp together with app state, resources and
				// the metadata; when there is no header this does nothing, and VerifyWrittenFile
				// later stores the written count instead.
				OptionModule.Iterate<string>(new UtilitiesV1.arp(this.appstate, this.downloaderResources, this.logAndTrack, sizeMetadata), OptionModule.Map<long, string>(new UtilitiesV1.arq(), sizeHeader));
				// The etag is logged and saved under the bjr key before the write starts, so it is
				// already stored even if writing fails.
				if (etag != null)
				{
					string value = etag.Value;
					FSharpMap<string, string> etagMetadata = new FSharpMap<string, string>((IEnumerable<Tuple<string, string>>)new UtilitiesV1.EtagMetadataSequence(this.requestGuid, value, 0, (Tuple<string, string>)null));
					FSharpOption<FSharpMap<string, string>> etagMetadataOption = FSharpOption<FSharpMap<string, string>>.Some(etagMetadata);
					FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(this.logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), etagMetadataOption, LogLevel.Info);
					this.appstate.AddEntry(this.downloaderResources.bjr, value);
				}
				else
				{
					// A missing etag is only logged as FailureRetrieveEtag with "missing" and does
					// not stop the download.
					FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(this.logAndTrack, AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), this.metaData, LogLevel.Info);
				}
				// The original sizeHeader option is passed on, so VerifyWrittenFile can choose
				// between the header size and the written count. A WriteToDisk failure skips
				// verification and completion logging.
				return Utilities.either.Bind<long, ChoiceMessage, Unit>(this.mDownLoaderHelper.WriteToDisk(this.response, this.downloaderResources.bjp, this.downloaderResources.bjq, this.logAndTrack), new UtilitiesV1.VerifyWrittenFile(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response, sizeHeader));
			}
		}

		/// <summary>
		/// Entry step of the chain: it clears the directory for this request, using the bjp
		/// resource, before anything is written.
		/// </summary>
		[Serializable]
		internal sealed class DeleteDirectoryThenDownload : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
		{
			public IAppStateDataStoreAdapterV1 appstate;

			public ResumeDownloaderResources downloaderResources;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public IDownloadResumeHelper mDownLoaderHelper;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public Guid requestGuid;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public FSharpOption<FSharpMap<string, string>> metaData;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public HttpResponseMessage response;

			[DebuggerNonUserCode]
			internal DeleteDirectoryThenDownload(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, IDownloadResumeHelper mDownLoaderHelper, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid, FSharpOption<FSharpMap<string, string>> metaData, HttpResponseMessage response)
			{
				this.appstate = appstate;
				this.downloaderResources = downloaderResources;
				this.mDownLoaderHelper = mDownLoaderHelper;
				this.logAndTrack = logAndTrack;
				this.requestGuid = requestGuid;
				this.metaData = metaData;
				this.response = response;
			}

			public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
			{
				// If TryDeleteDirectory fails, its ChoiceMessage is returned and the response is
				// never read or written; otherwise control moves to SaveHeadersAndWrite with the
				// same shared state.
				FSharpChoice<Unit, ChoiceMessage> result = Utilities.either.Bind<Unit, ChoiceMessage, Unit>(this.mDownLoaderHelper.TryDeleteDirectory(this.requestGuid, this.downloaderResources.bjp, this.logAndTrack), new UtilitiesV1.SaveHeadersAndWrite(this.appstate, this.downloaderResources, this.mDownLoaderHelper, this.logAndTrack, this.requestGuid, this.metaData, this.response));
				return result;
			}
		}
	}
}
