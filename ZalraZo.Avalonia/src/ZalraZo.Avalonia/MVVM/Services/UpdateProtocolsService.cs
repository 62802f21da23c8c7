using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Outcome of mirroring a protocol change from the primary node onto an optional
    /// peer node. An empty <see cref="SkippedNode"/> means both nodes were updated
    /// (or there was no peer to update); a non-empty one means the peer had to be
    /// skipped, so a skewed pair isn't silent.
    /// </summary>
    public sealed record ProtocolSyncResult(
        IReadOnlyList<string> UpdatedNodes,
        string? SkippedNode = null,
        string? FailureDetail = null);

    public sealed class UpdateProtocolsService : IUpdateProtocolsService, IService
    {
        private readonly SftpClient _sftpClient;
        private readonly string _protocolDir;
        private readonly SftpClient? _peerSftpClient;
        private readonly string _primaryNodeLabel;
        private readonly string? _peerNodeLabel;

        public string ServiceName => "Update Protocols Service";

        public UpdateProtocolsService(
            SftpClient sftpClient,
            string protocolDir,
            SftpClient? peerSftpClient = null,
            string? primaryNodeLabel = null,
            string? peerNodeLabel = null)
        {
            _sftpClient = sftpClient ?? throw new ArgumentNullException(nameof(sftpClient));
            _protocolDir = protocolDir ?? throw new ArgumentNullException(nameof(protocolDir));
            _peerSftpClient = peerSftpClient;
            // A blank or missing label falls back to a default, so the result always names the
            // primary node.
            _primaryNodeLabel = string.IsNullOrWhiteSpace(primaryNodeLabel) ? "the instrument" : primaryNodeLabel!;
            _peerNodeLabel = string.IsNullOrWhiteSpace(peerNodeLabel) ? null : peerNodeLabel!;
        }

        /// <summary>
        /// Lists every regular ".sts" file in the protocol directory.
        /// </summary>
        public async Task<List<Protocol>> GetAllProtocolsAsync(CancellationToken cancellationToken = default)
        {
            if (!_sftpClient.IsConnected)
            {
                throw new InvalidOperationException("Instrument is not connected.");
            }

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var protocols = new List<Protocol>();
                var files = _sftpClient.ListDirectory(_protocolDir);

                foreach (var file in files)
                {
                    // Cancellation is checked only between entries, and ListDirectory is not given
                    // the token.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Directories, symbolic links and other extensions are left out. The extension
                    // test ignores case, so "A.STS" is listed.
                    if (!file.IsDirectory && !file.IsSymbolicLink && file.Name.EndsWith(".sts", StringComparison.OrdinalIgnoreCase))
                    {
                        // The listing gives only the name, so the other two fields are left empty.
                        protocols.Add(new Protocol(file.Name, "", ""));
                    }
                }

                return protocols;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads a local protocol file to the protocols directory on the device.
        /// </summary>
        public async Task<ProtocolSyncResult> UploadProtocolAsync(
            string localFilePath,
            string remoteFileName,
            CancellationToken cancellationToken = default)
        {
            if (!_sftpClient.IsConnected)
            {
                throw new InvalidOperationException("Instrument is not connected.");
            }
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                throw new FileNotFoundException("Local protocol file not found.", localFilePath);
            }
            if (string.IsNullOrWhiteSpace(remoteFileName))
            {
                throw new ArgumentException("Remote file name is required.", nameof(remoteFileName));
            }

            // The remote path uses forward slashes, independent of the local
            // machine's Path.Join / Path.Combine convention.
            string remoteFilePath = $"{_protocolDir}/{remoteFileName}";
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Overwrite is on, so an existing file of the same name is replaced.
                _sftpClient.UploadFile(fileStream, remoteFilePath, true);
            }, cancellationToken).ConfigureAwait(false);

            // Reached only after the primary step completed. If that step threw, the peer is never
            // attempted.
            return await MirrorToPeerAsync(peerClient => Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The local file is opened again for the peer because the primary upload's stream
                // has been disposed and read to its end, while a fresh stream starts at offset
                // zero.
                using var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                peerClient.UploadFile(fileStream, remoteFilePath, true);
            }, cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes a file by exact name from the protocols directory on the device.
        /// </summary>
        public async Task<ProtocolSyncResult> DeleteProtocolAsync(
            string remoteFileName, CancellationToken cancellationToken = default)
        {
            if (!_sftpClient.IsConnected)
            {
                throw new InvalidOperationException("Instrument is not connected.");
            }
            if (string.IsNullOrWhiteSpace(remoteFileName))
            {
                throw new ArgumentException("Remote file name is required.", nameof(remoteFileName));
            }

            string remoteFilePath = $"{_protocolDir}/{remoteFileName}";
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checking first makes a missing file a no-op, so deleting an absent protocol
                // succeeds on either node.
                if (_sftpClient.Exists(remoteFilePath))
                {
                    _sftpClient.DeleteFile(remoteFilePath);
                }
            }, cancellationToken).ConfigureAwait(false);

            return await MirrorToPeerAsync(peerClient => Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (peerClient.Exists(remoteFilePath))
                {
                    peerClient.DeleteFile(remoteFilePath);
                }
            }, cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the same change (<paramref name="applyToPeerAsync"/>) to the second node.
        /// A peer that turns out to be unreachable or unavailable at the time is surfaced
        /// (<see cref="ProtocolSyncResult.SkippedNode"/>) rather than failing the whole
        /// primary-node operation that already succeeded or silently leaving the pair skewed.
        /// </summary>
        private async Task<ProtocolSyncResult> MirrorToPeerAsync(Func<SftpClient, Task> applyToPeerAsync)
        {
            var updatedNodes = new List<string> { _primaryNodeLabel };

            // Without a peer label the peer is never touched, even if a peer client was supplied.
            if (_peerNodeLabel is null)
            {
                return new ProtocolSyncResult(updatedNodes);
            }
            if (_peerSftpClient is null)
            {
                // A peer label with no client means the peer is reported as skipped.
                return new ProtocolSyncResult(updatedNodes, _peerNodeLabel);
            }

            try
            {
                if (!_peerSftpClient.IsConnected)
                {
                    // Thrown inside the try so a dropped peer connection becomes a skipped result
                    // carrying this message, not an exception to the caller.
                    throw new InvalidOperationException("the connection to the node is no longer active");
                }
                await applyToPeerAsync(_peerSftpClient).ConfigureAwait(false);
                updatedNodes.Add(_peerNodeLabel!);
                return new ProtocolSyncResult(updatedNodes);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that a cancelled peer step reaches the caller
                // instead of being reported as a skipped node.
                throw;
            }
            catch (Exception ex)
            {
                // The primary change has already been made here, so the failure is returned with
                // the primary listed as updated and the peer as skipped.
                return new ProtocolSyncResult(updatedNodes, _peerNodeLabel!, ex.Message);
            }
        }

        /// <summary>
        /// Reads the "Calibration_ID" property value from a .sts file from the local path.
        /// </summary>
        public async Task<string> ReadLocalCalibrationIdAsync(string localProtocolPath, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(localProtocolPath) || !File.Exists(localProtocolPath))
            {
                // A missing or blank path yields an empty string rather than an exception, the
                // same as a file with no matching key.
                return string.Empty;
            }

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var lines = File.ReadAllLines(localProtocolPath);
                if (lines.Length == 0) return string.Empty;

                bool inSection = false;
                foreach (var line in lines)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The header match ignores surrounding whitespace but is case-sensitive.
                    if (line.Trim() == "[RxTxSpecs]")
                    {
                        inSection = true;
                        continue;
                    }

                    // Lines before the [RxTxSpecs] header are ignored, so a Calibration_ID in
                    // another section is never returned.
                    if (inSection && line.Trim().StartsWith("Calibration_ID", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a line with exactly one '=' is accepted. "Calibration_ID = A=B"
                        // splits into three parts, is ignored, and scanning goes on.
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            return parts[1].Trim();
                        }
                    }

                    // Exit if we hit another section
                    if (inSection && line.StartsWith("[", StringComparison.Ordinal))
                    {
                        break; 
                    }
                }

                return string.Empty;
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
