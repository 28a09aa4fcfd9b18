/*
 * Fetches licensing info from a local named-pipe server once and caches it. GetLicensingInfoAsync
 * runs the fetch on a background task and gives the same pending task to every caller until it
 * finishes, then returns the cached result. The exchange sends two line-based UTF-16 requests,
 * reads a status line and then a JSON line, and signals the end with four 0xFF bytes. The JSON is
 * mapped into a LicensingInfo whose strings are all lower-cased. If the fetch throws, pendingTask
 * keeps the faulted task and cachedInfo stays null, so later calls get that same task.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GeodeWPF.Utils;

namespace GeodeWPF.Licensing
{
	internal class NamedPipeServerLicensingProvider : ILicensingProvider
	{
		public NamedPipeServerLicensingProvider(string pipeName)
		{
			PipeName = pipeName;
		}

		public string PipeName { get; }

		private LicensingInfo cachedInfo;
		private Task<LicensingInfo> pendingTask;

		private const string WAIT_FOR_INITIALIZATION_RPC = "WaitForInitialization";
		private const string WAIT_FOR_INITIALIZATION_SUCCESS_CODE = "Success";
		private const string GET_JSON_RPC = "GetLicenseJsonBundle";
		private const string GOOGLE_MAPS_GATEWAY_ENABLEMENT_ID = "google_map_tiles_api_gs_gateway";
		private static readonly byte[] EndOfExchange = new[] { byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue };

		public Task<LicensingInfo> GetLicensingInfoAsync()
		{
			// The lock keeps the cache check and task creation atomic with the write-back in
			// GetLicensingInfo, so two callers cannot start two fetches.
			lock (this)
			{
				if (cachedInfo != null)
					return Task.FromResult(cachedInfo);

				if (pendingTask == null)
				{
					pendingTask = Task.Run(new Func<LicensingInfo>(GetLicensingInfo));
				}
			}
			return pendingTask;
		}

		private static string ReadNextResult(StreamReader reader)
		{
			string rpcResult;
			do
			{
				// Blank lines between replies are skipped, so each call returns the next non-empty
				// reply.
				rpcResult = reader.ReadLine();
			} while (string.IsNullOrEmpty(rpcResult));
			return rpcResult;
		}

		private LicensingInfo GetLicensingInfo()
		{
			Json jsonRoot;
			using (var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
			{
				// Connect with no timeout blocks until the server accepts the connection.
				pipeClient.Connect();

				// Going to let these closures go. They'll have no effect on the pipe.
				// Using the filestreams will just buffer the contents.
				try
				{
					var writer = new StreamWriter(pipeClient, Encoding.Unicode, 1024);
					var reader = new StreamReader(pipeClient, Encoding.Unicode);
					// Both requests are written and flushed together, and the replies are then
					// read in the same order.
					writer.WriteLine(WAIT_FOR_INITIALIZATION_RPC);
					writer.WriteLine(GET_JSON_RPC);
					writer.Flush();

					var waitForInitResult = ReadNextResult(reader);
					// Any status other than the success code becomes the exception message.
					if (waitForInitResult != WAIT_FOR_INITIALIZATION_SUCCESS_CODE)
						throw new Exception(waitForInitResult);

					var jsonBlock = ReadNextResult(reader);
					jsonRoot = Json.Parse(jsonBlock);
				}
				finally
				{
					// The end marker is sent in finally, so the server is told the exchange is
					// over even after a failed read; errors from this write are swallowed.
					try
					{
						//signal the server that we are done
						pipeClient.Write(EndOfExchange, 0, EndOfExchange.Length);
					}
					//the windows named pipes are awful, sometimes the whole thing can break down before we get to this point.
					catch (Exception) { }
				}
			}


			// Missing sections are replaced with Json.Null so the lookups below always have a
			// value to index.
			Json licenseDetails = jsonRoot["LicenseDetails"] ?? Json.Null;
			Json applicationDetails = jsonRoot["ApplicationDetails"] ?? Json.Null;

			// Only the text before the first dash is kept, e.g. "abc-123" gives "abc".
			var lockCode = licenseDetails["LockingCodeForAppIdentifier"]?.AsString().Split('-').FirstOrDefault() ?? "";
			var supportCode = licenseDetails["SupportCode"]?.AsString() ?? "";
			try
			{
				// Keeps at most the first two dash-separated parts, e.g. "a-b-c-d" gives "a-b"; a
				// code with fewer dashes is left as it is.
				supportCode = string.Join("-", supportCode.Split('-').Take(2));
			}
			catch (Exception)
			{
				GLog.LogWarning("Support code in unexpected format: {0}. Attempting to keep going.", supportCode);
			}

			var info = new LicensingInfo
			{
				Product = (applicationDetails["ApplicationName"]?.AsString() ?? "").ToLowerInvariant(),
				ProductKey = (licenseDetails["PkId"]?.AsString() ?? "").ToLowerInvariant(),
				SupportCode = supportCode.ToLowerInvariant(),
				LockingCode = lockCode.ToLowerInvariant(),
				Version = (applicationDetails["ApplicationVersion"]?.AsString() ?? "").ToLowerInvariant(),
				ActivationId = (licenseDetails["Aid"]?.AsString() ?? "").ToLowerInvariant(),
				HasGoogleMapTilesGatewayEnablement = ContainsEnablement(jsonRoot["Enablements"], GOOGLE_MAPS_GATEWAY_ENABLEMENT_ID)
			};

			// Written under the same lock as GetLicensingInfoAsync; clearing pendingTask sends
			// later callers down the cached path.
			lock (this)
			{
				cachedInfo = info;
				pendingTask = null;
			}

			return cachedInfo;
		}

		/// <summary>
		/// True when any array element has an "Id" equal to enablementId, ignoring case; a null or
		/// non-array value gives false.
		/// </summary>
		private static bool ContainsEnablement(Json enablementsJson, string enablementId)
		{
			if (enablementsJson == null || !enablementsJson.IsArray)
				return false;

			foreach (var enablementJson in enablementsJson.AsArray())
			{
				var id = enablementJson["Id"]?.AsString() ?? "";
				if (string.Equals(id, enablementId, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			return false;
		}
	}
}
