/*
 * Backs a window that adds, edits or views a remote map data source. It copies a
 * PersistentMapContainer's title, protocol, address and parameters into bindable properties,
 * checks the address through MapServiceProxy, and probes the server on a background task whose
 * continuation reports back on the creating thread's synchronization context. Any change to
 * protocol or address cancels a running probe and resets the validation state, and
 * IsAcceptableServer combines that state with the title check. Zoom, connection and axis settings
 * write into the container at once, while Map writes the remaining fields back when it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;

namespace GeodeWPF
{
    public class EditMapSourceViewModel : BindableBase, IDisposable
    {
        const string GEODE_HELP_ADD_DATASOURCE = "Geode-AddDataSource.htm";
        const string GEODE_HELP_EDIT_DATASOURCE = "Geode-EditDataSource.htm";
        const string GEODE_HELP_VIEW_DATASOURCE = "Geode-ViewDataSource.htm";

        const string PROTOCOL_REQUIRED_MSG = "Please select a service type";
        const string VALIDATION_REQUIRED_MSG = "Server validation required";
        private const string VALIDATION_RUNNING_MSG = "Validating server...";
        private const string VALIDATION_SUCCEEDED_MSG = "Server validated!";
        /// <summary>
        /// Label shown for a null entry in a protocol's version list, meaning no preferred version;
        /// Map removes the parameter instead of storing this text.
        /// </summary>
        const string ANY_PROTOCOL_VER = "-- Any --";

        private PersistentMapContainer pmc;
        private RemoteProtocol protocol;

        /// <summary>
        /// Null means the protocol takes no redirect setting; Map then leaves any stored
        /// allow_redirects parameter as it is.
        /// </summary>
        private bool? allowRedirects;
        private string reqProtocolVersion;
        private IList<string> availableProtocolVersions;

        private bool viewOnly;

        private bool isValidTitle;
        private bool isValidURI;
        private bool isValidated;
        private bool isValidating;

        private MapSourceValidationStatus validationStatus;
        /// <summary>
        /// Exists only while a validation task is in flight; being present and not yet cancelled is
        /// what enables the cancel command.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;

        private ActionCommand helpCommand;
        private ActionCommand validateCommand;
        private ActionCommand cancelValidateCommand;

        public EditMapSourceViewModel() : this(null, false)
        {          
        }

        public EditMapSourceViewModel(PersistentMapContainer pmc, bool viewOnly = false)
        {
            if (pmc != null)
            {
                this.pmc = pmc;
                title = pmc.Title;
                isValidTitle = true;
                // An unrecognized stored protocol name becomes UNKNOWN, which keeps the validate
                // command disabled.
                if (!Enum.TryParse(pmc.Protocol, out protocol))
                    protocol = RemoteProtocol.UNKNOWN;
                if (pmc.TryGetParameterValue("url", out uri))
                    isValidURI = true;
                else
                    uri = string.Empty;
                if (pmc.TryGetParameterValue("allow_redirects", out bool allowRedirect))
                    allowRedirects = allowRedirect;
                // A missing preference is shown as the any-version label, matching how Map removes
                // the parameter for that choice.
                pmc.TryGetParameterValue<string>("pref_proto_ver", out string prefProtoVer);
                PreferredProtocolVersion = prefProtoVer ?? ANY_PROTOCOL_VER;
                AvailableProtocolVersions = GetSupportedVersionsForProtocol(protocol);
            }
            else
            {
                // A new source starts with an empty title and address, so IsAcceptableServer stays
                // false until both are set and a probe succeeds.
                this.pmc = new PersistentMapContainer() { ContainerType = MapContainerType.SERVER };
                // Only a new source may pick its protocol; an existing one keeps the protocol it
                // was saved with.
                CanChangeProtocol = true;
            }

            this.viewOnly = viewOnly;

            // EditMapSourceWindow
            if (viewOnly)
            {
                helpCommand = new ActionCommand(o => ParentApp.Default.SendHelpRequest(GEODE_HELP_VIEW_DATASOURCE));
            }
            else
            {
                helpCommand = new ActionCommand(o => ParentApp.Default.SendHelpRequest(GEODE_HELP_EDIT_DATASOURCE));
            }

            // AddMapSourceWindow
            if (pmc == null)
                helpCommand = new ActionCommand(o => ParentApp.Default.SendHelpRequest(GEODE_HELP_ADD_DATASOURCE));

            // Enabled only with a known protocol, an address that passed ValidateURI and no probe
            // running; IsValidating and ResetValidation raise its CanExecuteChanged.
            validateCommand = new ActionCommand(o => StartValidation(),
                o => protocol != RemoteProtocol.UNKNOWN && isValidURI && !IsValidating);

            // The null-conditional comparison is false when no source exists, so cancelling is
            // offered only during a run not already cancelled.
            cancelValidateCommand = new ActionCommand(o => CancelValidation(),
                o => cancelTokenSource?.IsCancellationRequested == false);

            if (pmc != null)
            {
                // An existing source is probed as soon as it opens; StartValidation captures the
                // current synchronization context, so construction must happen on a thread that
                // has one.
                StartValidation();
            }

        }

        /// <summary>
        /// Returns null for UNKNOWN, LOCAL or when the proxy lists no versions; otherwise relabels
        /// the first null entry. For example null, "1.1", "1.3" becomes the any-version label,
        /// "1.1", "1.3"; a second null would stay null.
        /// </summary>
        private static List<string> GetSupportedVersionsForProtocol(RemoteProtocol protocol)
        {
            if (protocol == RemoteProtocol.UNKNOWN || protocol == RemoteProtocol.LOCAL)
                return null;
            IList<string> protoVersions = MapServiceProxy.GetSupportedProtocolVersions(protocol);
            if (protoVersions == null)
                return null;
            // Working on a copy leaves the proxy's list unchanged when the entry is replaced.
            List<string> protoVersionsList = new List<string>(protoVersions);
            var nullIndex = protoVersionsList.IndexOf(null);
            if (nullIndex >= 0)
                protoVersionsList[nullIndex] = ANY_PROTOCOL_VER;
            return protoVersionsList;
        }

        public bool IsViewOnly => viewOnly;

        private string title = string.Empty;
        public string Title
        {
            get { return title; }
            set
            {
                // The rejected value is not stored; only the flag drops, so IsAcceptableServer
                // reads false until a usable title is set.
                if (string.IsNullOrWhiteSpace(value))
                {
                    isValidTitle = false;
                    throw new ArgumentException("Title cannot be empty.");
                }
                // A title typed back after a rejected one is valid again even though it is
                // unchanged.
                if (SetProperty(ref title, value) | !isValidTitle)
                {
                    isValidTitle = true;
                    OnPropertyChanged(nameof(IsAcceptableServer));
                }
            }
        }

        public RemoteProtocol Protocol
        {
            get => protocol;
            set
            {
                if (SetProperty(ref protocol, value))
                {
                    // A running probe belongs to the old protocol, so it is cancelled and any
                    // earlier result discarded.
                    if (IsValidating)
                        CancelValidation();
                    isValidated = false;
                    LastValidationMessage = protocol == RemoteProtocol.UNKNOWN ? PROTOCOL_REQUIRED_MSG : VALIDATION_REQUIRED_MSG;
                    ValidationStatus = MapSourceValidationStatus.REQUIRED;
                    // Only WCS gets a redirect setting, defaulting to allowed; null for the others
                    // leaves the stored parameter alone in Map.
                    if (protocol == RemoteProtocol.WCS)
                        AllowRedirects = true;
                    else
                        AllowRedirects = null;
                    AvailableProtocolVersions = GetSupportedVersionsForProtocol(protocol);
                    // The first supported version becomes the default, or null when the protocol
                    // has no version list.
                    PreferredProtocolVersion = AvailableProtocolVersions?.FirstOrDefault();
                    // The existing address is re-checked against the new protocol and may be
                    // rewritten; a rejected address throws out of this setter.
                    ValidateURI();
                    validateCommand.OnCanExecuteChanged();
                    OnPropertyChanged(nameof(IsAcceptableServer));
                }
            }
        }

        private IList<RemoteProtocol> validProtocols = new List<RemoteProtocol>() {
            RemoteProtocol.WCS, RemoteProtocol.WFS, RemoteProtocol.WMS, RemoteProtocol.OSM, RemoteProtocol.XYZ, RemoteProtocol.UNKNOWN
        };
        public IList<RemoteProtocol> ValidProtocols => validProtocols;

        public bool CanChangeProtocol { get; }

        private string uri = string.Empty;
        public string URI
        {
            get => uri;
            set
            {
                // Any address edit cancels a running probe first, since its result would describe
                // the old address.
                if (IsValidating)
                    CancelValidation();
                // Stored before the protocol check, so the typed text is kept even when the setter
                // throws.
                uri = value;
                if (protocol == RemoteProtocol.UNKNOWN)
                    throw new InvalidOperationException("Server protocol has not been set.");
                ValidateURI();
            }
        }

        private void ValidateURI()
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                isValidURI = false;
                // As for an address that fails, an earlier validation no longer holds.
                ResetValidation();
            }
            else
            {
                try
                {
                    // The proxy may normalize the address for the protocol, and the fixed form
                    // replaces what was typed; URI is raised so the view shows it.
                    string fixedURI = MapServiceProxy.ValidateAndFixServerURI(protocol, uri);
                    uri = fixedURI;
                    isValidURI = true;
                    OnPropertyChanged(nameof(URI));
				}
                catch (Exception)
                {
                    isValidURI = false;
                    // The rejected address stays marked invalid, and the exception passes on to
                    // the setter's caller.
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike, so either outcome requires a new probe
                    // and clears the server properties.
                    ResetValidation();
                }
            }
        }

        /// <summary>
        /// A changed address invalidates any earlier validation result and server properties.
        /// </summary>
        private void ResetValidation()
        {
            isValidated = false;
            LastValidationMessage = VALIDATION_REQUIRED_MSG;
            ValidationStatus = MapSourceValidationStatus.REQUIRED;
            validateCommand.OnCanExecuteChanged();
            ServerProperties = Array.Empty<ServerProperty>();
            OnPropertyChanged(nameof(IsAcceptableServer));
        }

        public bool? AllowRedirects
        {
            get => allowRedirects;
            set => SetProperty(ref allowRedirects, value);
        }

        public string PreferredProtocolVersion
        {
            get => reqProtocolVersion;
            set => SetProperty(ref reqProtocolVersion, value);
        }
        public IList<string> AvailableProtocolVersions
        {
            get => availableProtocolVersions;
            private set => SetProperty(ref availableProtocolVersions, value);
        }

        public PersistentMapContainer Map
        {
            get
            {
                // Writes the edited fields into the same container instance and returns it, so
                // every read overwrites title, protocol and url there.
                pmc.Protocol = protocol.ToString();
                pmc.Title = title;
                pmc.SetParameterValue("url", uri);
                if (allowRedirects.HasValue)
                    pmc.SetParameterValue("allow_redirects", allowRedirects.Value);
                // No preference or the any-version label removes the parameter entirely, which the
                // constructor reads back as the any-version label.
                if (PreferredProtocolVersion == null || PreferredProtocolVersion == ANY_PROTOCOL_VER)
                    pmc.Parameters.RemoveAll(p => p.Name == "pref_proto_ver");
                else
                    pmc.SetParameterValue("pref_proto_ver", PreferredProtocolVersion);
                return pmc;
            }
        }

        public int MinimumZoomLevel
        {
            // Zoom, connection and axis settings read and write the container's parameters
            // directly, so they apply even without reading Map.
            get => pmc.GetParameterValue<int>("min_zoom", MapContainer.DEFAULT_MIN_ZOOM_LEVEL);
            set
            {
                // Clamped to 1 through the current maximum: with a maximum of 18, a value of 25
                // stores 18 and 0 stores 1.
                int val = Math.Min(Math.Max(1, value), MaximumZoomLevel);
                pmc.SetParameterValue("min_zoom", val);
                OnPropertyChanged(nameof(MinimumZoomLevel));
            }
        }

        public int MaximumZoomLevel
        {
            get => pmc.GetParameterValue<int>("max_zoom", MapContainer.DEFAULT_MAX_ZOOM_LEVEL);
            set
            {
                // Clamped to the current minimum through 32: with a minimum of 3, a value of 1
                // stores 3 and 40 stores 32.
                int val = Math.Min(Math.Max(MinimumZoomLevel, value), 32);
                pmc.SetParameterValue("max_zoom", val);
                OnPropertyChanged(nameof(MaximumZoomLevel));
            }
        }

        public int MaxParallelConnections
        {
            // Defaults to 4 when unset; writes are clamped to 1 through 5, so 10 stores 5.
            get => pmc.GetParameterValue<int>("max_parallel_conn", 4);
            set
            {
                int val = Math.Min(Math.Max(1, value), 5);
                pmc.SetParameterValue("max_parallel_conn", val);
                OnPropertyChanged(nameof(MaxParallelConnections));
            }
        }

        public bool YAxisBottomUp
        {
            get => pmc.GetParameterValue<bool>("y_axis_bottom_up", false);
            set
            {
                pmc.SetParameterValue("y_axis_bottom_up", value);
                OnPropertyChanged(nameof(YAxisBottomUp));
            }
        }

        private IList<ServerProperty> serverProps = Array.Empty<ServerProperty>();
        public IList<ServerProperty> ServerProperties
        {
            get { return serverProps; }
            set { SetProperty(ref serverProps, value); }
        }


        public bool IsValidating
        {
            get { return isValidating; }
            private set
            {
                if (SetProperty(ref isValidating, value))
                {
                    validateCommand.OnCanExecuteChanged();
                }
            }
        }


        public bool IsValidated
        {
            get => isValidated;
            private set
            {
                if (SetProperty(ref isValidated, value))
                {
                    OnPropertyChanged(nameof(IsAcceptableServer));
                }
            }
        }

        /// <summary>
        /// A view-only window accepts regardless of validation; otherwise both a successful probe
        /// and a non-blank title are needed.
        /// </summary>
        public bool IsAcceptableServer => (isValidated && isValidTitle) || IsViewOnly;

        public void CancelValidation()
        {
            if (cancelTokenSource != null)
            {
                // Only signals the token; IsValidating and the source are cleared later by
                // DisplayServerProperties when the task ends.
                cancelTokenSource.Cancel();
                // IsCancellationRequested is now true, so the cancel command disables itself.
                cancelValidateCommand.OnCanExecuteChanged();
            }
        }

        public ICommand HelpCommand => helpCommand;

        public ICommand ValidateCommand => validateCommand;

        public ICommand CancelValidateCommand => cancelValidateCommand;

        public bool HasParentApp => ParentApp.Default.HasParent;

        private string lastValidationMessage = string.Empty;
        public string LastValidationMessage
        {
            get => lastValidationMessage;
            set => SetProperty(ref lastValidationMessage, value);
        }

        public MapSourceValidationStatus ValidationStatus
        {
            get => validationStatus;
            private set => SetProperty(ref validationStatus, value);
        }

        private void StartValidation()
        {
            // A second request during a run is ignored, keeping one task and one token source at a
            // time.
            if (IsValidating)
                return;
            IsValidating = true;
            // The server counts as validated again only when this run succeeds.
            IsValidated = false;
            ValidationStatus = MapSourceValidationStatus.RUNNING;
            LastValidationMessage = VALIDATION_RUNNING_MSG;
            cancelTokenSource = new CancellationTokenSource();
            // Created unstarted so the continuation is attached first; the token passed here only
            // stops a task that has not begun, so stopping a running probe depends on
            // GetServerProperties observing it.
            Task<IList<ServerProperty>> validateTask = new Task<IList<ServerProperty>>(() => DoServerValidation(cancelTokenSource.Token), cancelTokenSource.Token);
            // The continuation runs on the synchronization context captured here, so
            // DisplayServerProperties updates bound properties on the calling thread; with
            // CancellationToken.None and no options it runs after cancellation and faults too.
            validateTask.ContinueWith(t => DisplayServerProperties(t), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
            ServerProperties = Array.Empty<ServerProperty>();
            // The new token source exists now, so the cancel command becomes available.
            cancelValidateCommand.OnCanExecuteChanged();
            validateTask.Start();
        }

        private IList<ServerProperty> DoServerValidation(CancellationToken cancelToken)
        {
            // URI and Protocol are read when the task body runs, and the probe is given a
            // 15-second timeout.
            RemoteServerInfo serverInfo = new RemoteServerInfo(URI);
            serverInfo.Timeout = TimeSpan.FromSeconds(15);
            IDictionary<string, object> additionalInfo = new Dictionary<string, object>();
            var results = MapServiceProxy.GetServerProperties(Protocol, serverInfo, additionalInfo, cancelToken);
            return results;
        }

        private void DisplayServerProperties(Task<IList<ServerProperty>> t)
        {
            IsValidating = false;
            // Dropping the source makes the cancel command unavailable and lets a later
            // StartValidation create a fresh one; the finished task no longer needs it.
            cancelTokenSource?.Dispose();
            cancelTokenSource = null;
            // A task counts as canceled only if its token fired before it started or the proxy
            // threw OperationCanceledException for that token; other outcomes reach the faulted or
            // success branches.
            if (t.IsCanceled)
            {
                // A cancelled probe returns to the needs-validation state without showing an
                // error.
                LastValidationMessage = protocol == RemoteProtocol.UNKNOWN ? PROTOCOL_REQUIRED_MSG : VALIDATION_REQUIRED_MSG;
                ValidationStatus = MapSourceValidationStatus.REQUIRED;
            }
            else if (t.IsFaulted)
            {
                GLog.LogError("Exception getting server properties: {0}", t.Exception);
                // Shows the message from GetChainedMessage with leading whitespace trimmed as the
                // status text.
                LastValidationMessage = t.Exception.GetChainedMessage(0).TrimStart();
                ValidationStatus = MapSourceValidationStatus.FAILED;
                ServerProperties = Array.Empty<ServerProperty>();
            }
            else
            {
                LastValidationMessage = VALIDATION_SUCCEEDED_MSG;
                ValidationStatus = MapSourceValidationStatus.SUCCEEDED;
                IsValidated = true;
                // This is the only path that sets IsValidated to true, which in turn raises
                // IsAcceptableServer.
                ServerProperties = t.Result;
            }
        }

        /// <summary>
        /// The only resource held is the token source of an unfinished probe; after a run it is
        /// already disposed and null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (cancelTokenSource != null)
                        cancelTokenSource.Dispose();
                }
                disposedValue = true;
            }
        }
        private bool disposedValue = false;
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
