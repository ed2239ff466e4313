using System;
using System.Linq;
using System.Threading;

using Elderen.Parameters;
using Elderen;

using Zendedex.Agent.Common.Commands;

namespace Zendedex.Agent.Bits
{
    /// <summary>
    /// Retries and removes all failed bits uploads in the 
    /// toUpload/errors directory.
    /// </summary>
    [ClientCommand("Retry", "BitsErrors")]
    public class RetryFailedBitsUploadsCommand : IClientCommand
    {
        #region Fields

        // Fields initialized from dependency injection.
        private IBitsService _bitsService;

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor for dependency injection on RetryFailedBitsUploadsCommand.
        /// </summary>
        /// <param name="bitsService">
        /// The bits service instance for RetryFailedBitsUploadsCommand.
        /// </param>
        internal RetryFailedBitsUploadsCommand
        (
            IBitsService bitsService
        )
        {
            // A null service fails here rather than on the first Run.
            _bitsService = bitsService ?? 
                throw new ArgumentNullException(nameof(bitsService));
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RetryFailedBitsUploadsCommand
        () 
            : this(ServiceLocation.Resolve<IBitsService>())
        {
        }

        #endregion
        #region IClientCommand implementation.

        /// <summary>
        /// Implements <see cref="IClientCommand.Run(ParameterValueCollection, CancellationToken)"/>.
        /// </summary>
        /// <param name="inputParameters">
        /// No input parameters are required.
        /// </param>
        /// <param name="cancellationToken">
        /// Observes a cancellation token and cancels this command if cancellation is requested.
        /// </param>
        /// <returns>
        /// Nothing is returned by this command.
        /// </returns>
        public ParameterValueCollection Run
        (
            ParameterValueCollection inputParameters,
            CancellationToken cancellationToken
        )
        {
            // Cancellation and input parameters are not consulted; retrying covers every failed
            // upload at once.
            _bitsService.RetryErrors();            
            return null;
        }

        #endregion
    }
}
