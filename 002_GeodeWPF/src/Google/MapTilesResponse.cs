/*
 * Interprets Map Tiles JSON responses: ThrowIfError turns an "error" object into an exception, and
 * GetSessionOrThrow reads the fields of a session-creation response.
 */
using GeodeWPF.Licensing;
using GeodeWPF.Utils;
using System;
using System.Collections.Generic;

namespace GeodeWPF.Google
{
	internal static class MapTilesResponse
	{
		private delegate void ErrorCodeHandler(int code, string message);

		/// <summary>
		/// Codes 400, 403 and 429 map to RestrictedException; each handler throws, so a matching
		/// code never reaches the logging below.
		/// </summary>
		private static readonly Dictionary<int, ErrorCodeHandler> HandlerCode = new Dictionary<int, ErrorCodeHandler>
		{
            // https://cloud.google.com/maps-platform/map-tiles/get-started#map-tiles-api-http-codes
            {
				400,
				(int code, string message) => throw new RestrictedException(message ?? "Permission denied.")
			},
			{
				403,
				(int code, string message) => throw new RestrictedException(message ?? "Permission denied.")
			},
			{
				429,
				(int code, string message) => throw new RestrictedException(message ?? "Permission denied.")
			}
		};

		private const string NOT_A_SESSION_ERROR_MESSAGE = "No valid Google Map Tiles session exists.";

		private const string DEFAULT_PERMISSION_DENIED_MESSAGE = "Permission denied.";

		private const string GENERIC_UNKNOWN_ERROR_MESSAGE = "Google Map Tiles server error.";

		public static void ThrowIfError(Json serverResponse)
		{
			Json errorJson = serverResponse["error"];
			if (errorJson != null)
			{
				// A missing message becomes the generic text, so the exception always carries one.
				string message = errorJson["message"]?.AsString() ?? GENERIC_UNKNOWN_ERROR_MESSAGE;

				//https://cloud.google.com/maps-platform/map-tiles/get-started#map-tiles-api-http-codes
				if (int.TryParse(errorJson["code"]?.AsString(), out var errorCode) &&
					HandlerCode.TryGetValue(errorCode, out var handler))
				{
					handler?.Invoke(errorCode, message);
				}

				var exception = new Exception(message);

				GLog.LogError(
					"Google Map Tiles Error:{0}\n{1}",
					serverResponse?.ToCompactJsonString(), exception
				);

				throw exception;
			}
		}

	    public static MapTilesSessionResponse GetSessionOrThrow(Json responseJson)
		{
			// session and expiry are required and throw if absent; missing tile sizes become 0.
			var ret = new MapTilesSessionResponse
			{
				SessionToken = responseJson["session"]?.AsString() ?? throw new Exception(NOT_A_SESSION_ERROR_MESSAGE),
				Expiry = responseJson["expiry"]?.AsString() ?? throw new Exception(NOT_A_SESSION_ERROR_MESSAGE),
				TileWidth = responseJson["tileWidth"]?.AsInt() ?? 0,
				TileHeight = responseJson["tileHeight"]?.AsInt() ?? 0,
			};

			return ret;
		}
	}
}
