/*
 * Computes inventory hashes of files, streams and strings with every algorithm configured for the
 * InventoryHash purpose, keyed by algorithm id and Base64-encoded. The constructor gives the
 * HashAlgorithmFactory base two delegates: one lists the six available hash algorithms, and the
 * other builds the purpose configuration, where the agent state's InventoryHashAlgorithmIds, when
 * present, choose the inventory algorithms. The file method opens the file and defers to the
 * stream method, which reads the data once for all algorithms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Logging;
using Zendedex.Security.Cryptography.Algorithms;
using Zendedex.Security.Cryptography.Algorithms.Hashes;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    [Export(typeof(IHashAlgorithmProvider))]
    public sealed class HashAlgorithmProvider : HashAlgorithmFactory, IHashAlgorithmProvider
    {
        public HashAlgorithmProvider(IApplicationLog log, IAgentState agentState) : base(
            () =>
            {
                var allEnabledHashAlgorithms = new IHashAlgorithmInstanceFactory[]
                {
                    new MD5HashAlgorithmInstanceFactory(),
                    new SHA1HashAlgorithmInstanceFactory(),
                    new SHA1ForNonSecurityHashAlgorithmInstanceFactory(),
                    new SHA256HashAlgorithmInstanceFactory(),
                    new SHA384HashAlgorithmInstanceFactory(),
                    new SHA512HashAlgorithmInstanceFactory()
                };

                return allEnabledHashAlgorithms;
            },
            () =>
            {
                var config = new DefaultHashAlgorithmFactoryConfiguration();

                // With no ids the default configuration is kept as is. Otherwise it is rebuilt
                // with exactly three purposes (Windows file, sudo file, inventory), dropping any
                // other purpose the default held. First throws InvalidOperationException if the
                // default lacks either file purpose.
                if (agentState.InventoryHashAlgorithmIds?.Count > 0)
                {
                    var windowsHashPurposeConfiguration =
                        config.AlgorithmConfiguration.First(c => c.Purpose == HashAlgorithmPurposes.WindowsFileHash);
                    var sudoHashPurposeConfiguration =
                        config.AlgorithmConfiguration.First(c => c.Purpose == HashAlgorithmPurposes.SudoFileHash);

                    config.AlgorithmConfiguration
                        = new[]
                        {
                            windowsHashPurposeConfiguration, sudoHashPurposeConfiguration,
                            new HashAlgorithmPurposeConfiguration
                                {Purpose = HashAlgorithmPurposes.InventoryHash, AlgorithmIds = agentState.InventoryHashAlgorithmIds}
                        };
                }

                return config;
            }, log)
        {
        }

        #region ServiceImplementation

        /// <summary>
        ///     Gets all the hashes of a file for all Enabled platform hash algorithms - used for inventory
        /// </summary>
        public IDictionary<Guid, string> GetAllHashesForFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException(filePath);

            // FileShare.Read lets other readers open the file while it is hashed but blocks
            // writers.
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return GetAllHashesForStream(stream);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end without rewinding it. instances and
        /// allConfiguredAlgorithms share indexes, so the i-th hash is stored under the i-th
        /// algorithm's id, and a repeated id would make Add throw.
        /// </summary>
        public IDictionary<Guid, string> GetAllHashesForStream(Stream stream)
        {
            var allHashesForFile = new Dictionary<Guid, string>();

            var allConfiguredAlgorithms = GetAllAlgorithmsForPurpose(HashAlgorithmPurposes.InventoryHash).ToList();
            //DONT DISPOSE, FACTORY TAKES CARE OF THAT
            var instances = allConfiguredAlgorithms.Select(algorithm => algorithm.CreateFunc()).ToList();
            // Clears what a run that failed part way left in the (per-thread, reused) instances.
            instances.ForEach(instance => instance.Initialize());

            // The stream is read once and fed to every algorithm, so each one hashes all of it
            // (the stream may not be seekable).
            var buffer = new byte[81920];
            int read;
            // An empty stream skips the loop, so each result is the hash of zero bytes.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (var instance in instances)
                    instance.TransformBlock(buffer, 0, read, null, 0);
            }

            for (int i = 0; i < instances.Count; i++)
            {
                // Finalising with an empty block completes the digest, and Hash is read only after
                // this.
                instances[i].TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // A 32-byte SHA-256 digest becomes 44 Base64 characters, and a 16-byte MD5 digest
                // becomes 24.
                allHashesForFile.Add(allConfiguredAlgorithms[i].Id, Convert.ToBase64String(instances[i].Hash));
            }

            return allHashesForFile;
        }

        /// <summary>
        ///     Gets all the hashes of a string for all Enabled platform hash algorithms
        /// </summary>
        public IDictionary<Guid, string> GetAllHashesForString(string stringValue)
        {
            // Unlike the stream path, each algorithm hashes the whole UTF-8 byte array in one
            // ComputeHash call. A null string makes GetBytes throw ArgumentNullException.
            var allHashesForFile = new Dictionary<Guid, string>();

            var allConfiguredAlgorithms = GetAllAlgorithmsForPurpose(HashAlgorithmPurposes.InventoryHash);
            foreach (var algorithm in allConfiguredAlgorithms)
            {
                //DONT DISPOSE, FACTORY TAKES CARE OF THAT
                var instance = algorithm.CreateFunc();

                var bytes = Encoding.UTF8.GetBytes(stringValue);

                var hashBytes = instance.ComputeHash(bytes);

                allHashesForFile.Add(algorithm.Id, Convert.ToBase64String(hashBytes));
            }

            return allHashesForFile;
        }

        #endregion
    }
}
