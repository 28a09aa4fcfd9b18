/*
 * Sends newline-separated name-value messages from this process to a parent application over a
 * local named pipe, and returns the bytes the parent sends back. Assigning ParentID derives the
 * pipe name; until then every send returns an empty reply and HasParent is false. The export
 * methods send one layer as a sequence of messages: metadata, layer begin, CRS, the data message
 * (image, lattice or vector), then layer end. One lock serializes each request/reply exchange and
 * guards the pipe name, the timeout and the lazily created licensing provider. The licensing
 * provider's pipe name is announced to the parent the first time it is requested, and the parent
 * must acknowledge it.
 */
using GeodeWPF.Licensing;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GeodeWPF
{
    // This class sends messages from Geode to the parent application.
    // Messages are sets of name-value pairs, each holding a target
    // and its arguments.
    // Messages are passed via IPC with a named pipe,
    // whose name is derived from the parent application's ID.
    // The parent application may send a response to each message.
    // 
    class ParentApp
    {

        /// <summary>
        /// Process-wide instance reached through Default; its target is chosen by assigning
        /// ParentID.
        /// </summary>
        private static ParentApp defaultInstance = new ParentApp();
        public static ParentApp Default
        {
            get
            {
                return defaultInstance;
            }
        }

        // names of the keys to load values from the IPC messages
        const string TARGET_KEY = "target";
        const string HELP_TOPIC_KEY = "topic";
        const string IMPORT_TYPE_KEY = "type";

        /// <summary>
        /// Keys for layer, CRS and bitmap messages; numeric values under these keys are written
        /// with the invariant culture, so decimals always use a period.
        /// </summary>
        const string LAYERNAME_BEGIN_KEY = "begin";
        const string LAYERNAME_END_KEY = "end";
        const string IMPORT_CRS_KEY = "wmsProjCode";
        const string BOUNDS_LEFT_KEY = "boundsleft";
        const string BOUNDS_RIGHT_KEY = "boundsright";
        const string BOUNDS_TOP_KEY = "boundstop";
        const string BOUNDS_BOT_KEY = "boundsbottom";
        const string IMAGE_WIDTH_KEY = "bitmapWidth";
        const string IMAGE_HEIGHT_KEY = "bitmapHeight";
        const string IMAGE_PATH_KEY = "bitmapFile";
        const string PROTOCOL_META_KEY = "GS_Protocol";
        const string GS_LAYERTITLE_KEY = "GS_LayerTitle";
        const string GS_DATASOURCE_KEY = "GS_DataSource";

        /// <summary>
        /// Keys for lattice messages; a FROM_FILE lattice uses only the path, file type and lattice
        /// type keys, and the others describe a grid.
        /// </summary>
        const string LATTICE_PATH_KEY = "lattice_file";
        const string LATTICE_FILE_TYPE_KEY = "lattice_filetype";
        const string LATTICE_TYPE_KEY = "lattice_type";
        const string LATTICE_FLAGS_KEY = "flags";
        const string LATTICE_SIZE_I_KEY = "size_i";
        const string LATTICE_SIZE_J_KEY = "size_j";
        const string LATTICE_SCANORG_KEY = "scan_start";
        const string LATTICE_SCANORDER_KEY = "scan_order";
        const string LATTICE_DATATYPE_KEY = "data_type";
        const string LATTICE_LL_X_KEY = "ll_origin_x";
        const string LATTICE_LL_Y_KEY = "ll_origin_y";
        const string LATTICE_VOXELSIZE_X_KEY = "voxel_size_x";
        const string LATTICE_VOXELSIZE_Y_KEY = "voxel_size_y";
        const string LATTICE_MINZ_0_KEY = "minz_0";
        const string LATTICE_MAXZ_0_KEY = "maxz_0";
        const string LATTICE_BLANK_VALUE_KEY = "blankval";

        const string LEGEND_FILE_TYPE_KEY = "legend_filetype";
        const string LEGEND_PATH_KEY = "legendFile";
        const string LEGEND_NAME_KEY = "legendName";
        /// <summary>
        /// This is a value, not a key: the MIME type sent as the legend file type for legends
        /// exported as PNG.
        /// </summary>
        const string LEGEND_PNG_TYPE = "image/png";

        const string VECTOR_PATH_KEY = "vector_file";
        const string VECTOR_FILE_TYPE_KEY = "vector_filetype";

        // names used in the TARGET_KEY values
        const string TERMINATE_TARGET = "exit";
        const string HELP_TARGET = "help";
        const string IMPORT_TARGET = "import";
        const string LICENSE_TARGET = "license";

        // names used in the IMPORT_TYPE_KEY values
        const string IMPORT_TYPE_LAYER = "layer";
        const string IMPORT_TYPE_CRS = "crs";
        const string IMPORT_TYPE_IMAGE = "bitmap";

        const string IMPORT_TYPE_LATTICE = "lattice";
        const string IMPORT_TYPE_VECTOR = "vector";
        const string IMPORT_TYPE_METADATA = "metadata";
        const string IMPORT_TYPE_LEGEND = "legend";

        // close reasons
        const string CLOSE_REASON = "rcode";

        /// <summary>
        /// Key carrying the licensing pipe name, and the exact reply text the parent must send to
        /// accept that pipe.
        /// </summary>
        const string LICENSE_PIPE_NAME_KEY = "license_pname";
        const string LICENSE_PIPE_READY_RESPONSE = "OK";

        /// <summary>
        /// parentID and pipeName are written together inside the lock; a null or empty pipeName
        /// means there is no parent and sending is skipped.
        /// </summary>
        private long parentID;
        private string pipeName;
        /// <summary>
        /// Limits both the pipe connection and the wait for the reply in SendMessage.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Guards pipeName, timeout and licensingProvider, and is held for the whole of each pipe
        /// exchange.
        /// </summary>
        private object lockObj = new object();

        public long ParentID
        {
            get
            {
                return parentID;
            }
            set
            {
                lock (lockObj)
                {
                    // The name is rebuilt only when the ID changes, so ParentID = 42 gives pipe
                    // "geode-42". Because parentID starts at 0, assigning 0 first leaves no pipe
                    // name and HasParent false.
                    if (parentID != value)
                    {
                        parentID = value;
                        pipeName = @"geode-" + value;
                    }
                }
            }
        }

        public TimeSpan Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                lock (lockObj)
                {
                    this.timeout = value;
                }
            }
        }

        /// <summary>
        /// Created on the first request and reused afterwards; the creation check runs under the
        /// lock, so only one caller creates the provider and announces it.
        /// </summary>
        NamedPipeServerLicensingProvider licensingProvider;
        public ILicensingProvider GetLicensingProvider()
        {
            bool sendready = false;
            lock (lockObj)
            {
                if (licensingProvider is null)
                {
                    // A new GUID gives the licensing pipe a name that differs on each run.
                    var pip = Guid.NewGuid().ToString();
                    licensingProvider = new NamedPipeServerLicensingProvider(pip);
                    sendready = true;
                }
            }

            // an ILicenseProvider instance needs to be provided
            if (sendready)
            {
                // The announcement is built after the lock is released; SendMessage takes the lock
                // again for the exchange itself.
                Dictionary<string, string> args
                = new Dictionary<string, string>()
                {
                  { TARGET_KEY, LICENSE_TARGET },
                  { LICENSE_PIPE_NAME_KEY, licensingProvider.PipeName },
                };
                var response = this.SendMessage(args);

                // parent must respond 'OK' to indicate the license provider is being used
                var rstr = Encoding.Unicode.GetString(response);
                // The reply is decoded as UTF-16, the same encoding used for requests. With no
                // parent set, the empty reply decodes to "" and this throws with an empty message.
                // The provider stays stored, so a later call returns it without announcing it
                // again.
                if (rstr != LICENSE_PIPE_READY_RESPONSE) { throw new Exception(rstr); }
            }

            return licensingProvider;
        }

        // sends the map's protocol, title and data source to the parent app
        public void SendMetadata(MapContainer map)
        {
            // The protocol and title are always sent; the data source key is added only when a URI
            // is found.
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_METADATA },

          { PROTOCOL_META_KEY, map.Protocol.ToString() },
          { GS_LAYERTITLE_KEY, map.Title }
         };

            // send server URI if it available
            var rsi = GetRemoteServerInfo(map);
            // rsi is null when neither the map nor any ancestor holds server info.
            if (rsi?.URI != null)
            {
                args.Add(GS_DATASOURCE_KEY, rsi.URI);
            }

            // send
            this.SendMessage(args);
        }

        // sends the image to the parent application as a layer
        public void ExportImageToApplication(MapContainer map, InteropCachedBitmap img, MapCRSBounds bounds)
        {
            // The order of these calls is the order the parent receives them: metadata, layer
            // begin, CRS with bounds and pixel size, image file, layer end.
            this.SendMetadata(map);

            // NULL image should never be passed in this mode!
            this.SendImportLayerBegin(map.Title);
            // Passing the pixel size makes SendImportCRS add the bounding box; a zero width or
            // height would send the CRS code alone.
            this.SendImportCRS(bounds, img.PixelWidth, img.PixelHeight);
            // The path is read before Dispose, because the bitmap is not used after that and the
            // parent needs the file at this path.
            var imgpath = img.FilePath;
            img.KeepTempFile = true;
            img.Dispose();
            this.SendImportImage(bounds, imgpath, map);
            this.SendImportLayerEnd(map.Title);
        }

        // import legend images
        public void ExportLegendImagesToApplication(IEnumerable<InteropCachedBitmap> legendBitmaps, string legendNameBase)
        {
            // The suffix numbers every legend after the first. With the base "Legend", three
            // images are named "Legend", "Legend 2" and "Legend 3".
            var suffix = "";
            int i = 0;
            foreach (var legImg in legendBitmaps)
            {
                // The legend is handed on as the PNG the message declares. It outlives the bitmap
                // and its temp file, because the parent reads it after this message is sent.
                var fpath = System.IO.Path.ChangeExtension(legImg.FilePath, ".png");
                legImg.ExportToPng(fpath);
                // The size is captured before Dispose so it can still be sent afterwards.
                var size = new Size(legImg.PixelWidth, legImg.PixelHeight);
                legImg.Dispose();

                // A null or empty base sends no name key at all, because SendImportLegend skips a
                // null name.
                var legname = !string.IsNullOrEmpty(legendNameBase) ? legendNameBase + suffix : null;
                this.SendImportLegend(fpath, LEGEND_PNG_TYPE, size, legname);

                i = i + 1;
                suffix = " " + (i + 1);
            }
        }

        public void ExportLatticeToApplication(MapContainer map, GeodeLattice lattice)
        {
            // send layer map begin + crs
            this.SendMetadata(map);
            this.SendImportLayerBegin(map.Title);
            // Called without a pixel size, so only the CRS code is sent; the CRS message is left
            // out entirely when the lattice has no bounds.
            if (lattice.CRSBounds != null) { this.SendImportCRS(lattice.CRSBounds); }
            this.SendImportLattice(lattice, map);
            this.SendImportLayerEnd(map.Title);
        }

        public void ExportVectorToApplication(MapContainer map, GeodeVectorDrawing vectorData)
        {
            // send layer map begin + crs
            this.SendMetadata(map);
            this.SendImportLayerBegin(map.Title);
            // Same pattern as for lattices: the CRS code alone, and only when the drawing has
            // bounds.
            if (vectorData.Bounds != null) { this.SendImportCRS(vectorData.Bounds); }
            this.SendImportVector(vectorData, map);
            this.SendImportLayerEnd(map.Title);
        }


        /// <summary>
        /// The close reason is sent as its enum member name.
        /// </summary>
        public void SendTerminationNotice(CloseReason reason)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, TERMINATE_TARGET },
          { CLOSE_REASON, reason.ToString() }
         };

            this.SendMessage(args);
        }

        public void SendHelpRequest(string helpid)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() { { TARGET_KEY, HELP_TARGET },
                                { HELP_TOPIC_KEY, helpid } };

            this.SendMessage(args);
        }

        /// <summary>
        /// Layer begin and end use the same import type and differ only in which key carries the
        /// layer name; the layer's other import messages are sent between them.
        /// </summary>
        public void SendImportLayerBegin(string layername)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_LAYER },
          { LAYERNAME_BEGIN_KEY, layername } };

            this.SendMessage(args);
        }

        public void SendImportLayerEnd(string layername)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_LAYER },
          { LAYERNAME_END_KEY, layername } };

            this.SendMessage(args);
        }

        // optionally, a bitmap width and height may be specified with the bounds
        public void SendImportCRS(MapCRSBounds bounds, int imgwidth = 0, int imgheight = 0)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_CRS },
          { IMPORT_CRS_KEY, bounds.CRS } };

            // add bounding box, if an image size is given
            if (imgwidth != 0 && imgheight != 0)
            {
                // Top is taken from MaxY and bottom from MinY. Both sizes must be nonzero, so
                // width 512 with height 0 sends only the CRS code.
                args.Add(BOUNDS_LEFT_KEY, bounds.MinX.ToString(CultureInfo.InvariantCulture));
                args.Add(BOUNDS_RIGHT_KEY, bounds.MaxX.ToString(CultureInfo.InvariantCulture));
                args.Add(BOUNDS_TOP_KEY, bounds.MaxY.ToString(CultureInfo.InvariantCulture));
                args.Add(BOUNDS_BOT_KEY, bounds.MinY.ToString(CultureInfo.InvariantCulture));

                args.Add(IMAGE_WIDTH_KEY, imgwidth.ToString(CultureInfo.InvariantCulture));
                args.Add(IMAGE_HEIGHT_KEY, imgheight.ToString(CultureInfo.InvariantCulture));
            }

            this.SendMessage(args);
        }

        // sends a crs string without bounds to the parent
        public void SendImportCRS(string crs)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_CRS },
          { IMPORT_CRS_KEY, crs } };

            this.SendMessage(args);
        }

        // sends metadata about a legend image
        public void SendImportLegend(string filePath, string legendFileType, Size? imageSize, string legendName)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_LEGEND },
          { LEGEND_PATH_KEY, filePath },
          { LEGEND_FILE_TYPE_KEY, legendFileType },
            };

            // With a null size, the parent receives no pixel dimensions for the legend.
            if (imageSize != null)
            {
                args[IMAGE_WIDTH_KEY] = imageSize.Value.Width.ToString(CultureInfo.InvariantCulture);
                args[IMAGE_HEIGHT_KEY] = imageSize.Value.Height.ToString(CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrEmpty(legendName))
            {
                args[LEGEND_NAME_KEY] = legendName;
            }

            this.SendMessage(args);
        }

        /// <summary>
        /// Returns null for any map.
        /// </summary>
        static RemoteServerInfo GetLocalRemoteServerInfo(MapContainer map)
        {
            return null;
        }
        /// <summary>
        /// Walks up the Parent links until it finds a map with server info, so a layer uses its
        /// nearest ancestor's server. Returns null when the map is null or no ancestor has server
        /// info.
        /// </summary>
        static RemoteServerInfo GetRemoteServerInfo(MapContainer map)
        {
            while (map != null && map.RemoteServerInfo == null)
            {
                map = map.Parent;
            }

            if (map == null)
                return null;

            return map.RemoteServerInfo;
        }

        /// <summary>
        /// The bounds use the same mapping as SendImportCRS: top is MaxY and bottom is MinY.
        /// </summary>
        public void SendImportImage(MapCRSBounds bounds, string imgfilepath, MapContainer map)
        {
            Dictionary<string, string> args
            = new Dictionary<string, string>() {
          { TARGET_KEY, IMPORT_TARGET },
          { IMPORT_TYPE_KEY, IMPORT_TYPE_IMAGE },
          { BOUNDS_LEFT_KEY, bounds.MinX.ToString(CultureInfo.InvariantCulture) },
          { BOUNDS_RIGHT_KEY, bounds.MaxX.ToString(CultureInfo.InvariantCulture) },
          { BOUNDS_TOP_KEY, bounds.MaxY.ToString(CultureInfo.InvariantCulture) },
          { BOUNDS_BOT_KEY, bounds.MinY.ToString(CultureInfo.InvariantCulture) },
          { IMAGE_PATH_KEY, imgfilepath }
         };

            this.SendMessage(args);
        }

        // creates a lattice message of form based on the lattice type
        public void SendImportLattice(GeodeLattice lattice, MapContainer map)
        {
            // LatType is sent as its enum name, while origin, scan order and data type below are
            // sent as integer values.
            Dictionary<string, string> args
            = new Dictionary<string, string>()
            {
                { TARGET_KEY,  IMPORT_TARGET},
                { IMPORT_TYPE_KEY,  IMPORT_TYPE_LATTICE },
                { LATTICE_PATH_KEY, lattice.DataFilePath},
                { LATTICE_TYPE_KEY, lattice.LatType.ToString()}
            };

            // A FROM_FILE lattice is described by its file alone, plus an optional file type;
            // every other type sends the full grid layout.
            if (lattice.LatType == GeodeLattice.LatticeType.FROM_FILE)
            {
                if (!string.IsNullOrEmpty(lattice.DataFileType)) { args.Add(LATTICE_FILE_TYPE_KEY, lattice.DataFileType); }
            }
            else
            {
                args.Add(LATTICE_FLAGS_KEY, lattice.Flags.ToString(CultureInfo.InvariantCulture));
                // Size, LLOrigin and VoxelSize are read at index 0 for i/x and index 1 for j/y, so
                // each needs at least two elements.
                args.Add(LATTICE_SIZE_I_KEY, lattice.Size[0].ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_SIZE_J_KEY, lattice.Size[1].ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_SCANORG_KEY, ((int)lattice.Origin).ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_SCANORDER_KEY, ((int)lattice.Order).ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_DATATYPE_KEY, ((int)lattice.DatType).ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_LL_X_KEY, lattice.LLOrigin[0].ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_LL_Y_KEY, lattice.LLOrigin[1].ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_VOXELSIZE_X_KEY, lattice.VoxelSize[0].ToString(CultureInfo.InvariantCulture));
                args.Add(LATTICE_VOXELSIZE_Y_KEY, lattice.VoxelSize[1].ToString(CultureInfo.InvariantCulture));
                // NaN marks an unknown value: the Z range is sent only when both ends are known,
                // and the blank value only when it is set.
                if (!double.IsNaN(lattice.MinZ) && !double.IsNaN(lattice.MaxZ))
                {
                    args.Add(LATTICE_MINZ_0_KEY, lattice.MinZ.ToString(CultureInfo.InvariantCulture));
                    args.Add(LATTICE_MAXZ_0_KEY, lattice.MaxZ.ToString(CultureInfo.InvariantCulture));
                }

                if (!double.IsNaN(lattice.BlankValue))
                {
                    args.Add(LATTICE_BLANK_VALUE_KEY, lattice.BlankValue.ToString(CultureInfo.InvariantCulture));

                }
            }

            this.SendMessage(args);
        }


        public void SendImportVector(GeodeVectorDrawing vectorData, MapContainer map)
        {
            // Only the file path and its MIME type describe the vector data.
            Dictionary<string, string> args
            = new Dictionary<string, string>()
            {
                { TARGET_KEY,  IMPORT_TARGET},
                { IMPORT_TYPE_KEY,  IMPORT_TYPE_VECTOR },
                { VECTOR_PATH_KEY, vectorData.DataFilePath},
                { VECTOR_FILE_TYPE_KEY, vectorData.MIMEType }
            };

            this.SendMessage(args);
        }

        // sends a message to the parent application specified by
        // ParentID.
        // Returns the bytes of the parent's response.
        // Connecting and reading are limited by the timeout.
        // If no parent application has been specified, a zero length
        // array is returned.
        public byte[] SendMessage(IDictionary<string, string> contents)
        {
            // Only one read is made into this buffer, so a reply holds at most 4096 bytes. It can
            // hold fewer if the parent writes its reply in parts.
            byte[] data = new byte[4096];

            // in the proper protocol, there are newlines after every
            // name-value pair and an extra newline at the end of the stream
            var encodedContents = IDictionaryExtensions.ToSimpleString(contents, "\n") + "\n";
            // Each character becomes two bytes of UTF-16 little-endian, with no byte-order mark.
            var bytes = Encoding.Unicode.GetBytes(encodedContents);


            // Holding the lock for the whole exchange makes concurrent senders wait, so each reply
            // is read by the caller that sent the request.
            lock (lockObj)
            {
                // With no parent ID set, the call does nothing and returns an empty array.
                if (String.IsNullOrEmpty(this.pipeName)) { return Array.Empty<byte>(); }

                using (var client = new NamedPipeClientStream(".",
                           this.pipeName,
                           PipeDirection.InOut))
                {
                    // Throws a TimeoutException if the parent's pipe cannot be connected within
                    // the timeout, which is one second by default.
                    client.Connect((int)timeout.TotalMilliseconds);

                    // send the contents
                    client.Write(bytes, 0, bytes.Length);

                    // await a response from the parent application process
                    var readop = Task.Factory.FromAsync(client.BeginRead, client.EndRead, data, 0, data.Length, null, TaskCreationOptions.None);
                    // A parent that does not reply within the timeout is given up on; closing the
                    // pipe ends the pending read.
                    if (!readop.Wait((int)timeout.TotalMilliseconds))
                        throw new TimeoutException("The parent application did not reply in time.");
                    // A failed read is rethrown wrapped. A completed read yields its byte count,
                    // which is 0 when the parent closes without replying.
                    if (readop.IsFaulted) { throw new AggregateException("Failed to read response from parent application.", readop.Exception); }


                    // The copy trims the buffer to the bytes actually read; for example, a 4-byte
                    // reply gives a 4-byte array.
                    var response = new byte[readop.Result];
                    Buffer.BlockCopy(data, 0, response, 0, readop.Result);

                    return response;
                }
            }
        }

        public bool HasParent
        {
            get
            {
                lock (lockObj)
                {
                    return !String.IsNullOrEmpty(this.pipeName);
                }
            }
        }
    }
}
