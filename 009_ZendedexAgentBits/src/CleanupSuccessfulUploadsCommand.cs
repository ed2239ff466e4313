using System;
using System.Linq;
using System.Threading;

using Elderen.Parameters;
using Elderen;

using Zendedex.Agent.Common.Commands;

namespace Zendedex.Agent.Bits
{
    /// <summary>
    /// Removes all of the successful bits uploads in the toUpload directory.
    /// </summary>
    [ClientCommand("Remove", "SuccessfulBitsUploads")]
    public class CleanupSuccessfulUploadsCommand : IClientCommand
    {
        #region Fields

        // Fields initialized from dependency injection.
        private IBitsService _bitsService;

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor for dependency injection on CleanupSuccessfulUploadsCommand.
        /// </summary>
        /// <param name="bitsService">
        /// The bits service instance for CleanupSuccessfulUploadsCommand.
        /// </param>
        internal CleanupSuccessfulUploadsCommand
        (
            IBitsService bitsService
        )
        {
            // The internal constructor lets tests pass a service directly; a null service fails
            // here rather than on the first Run.
            _bitsService = bitsService ?? 
                throw new ArgumentNullException(nameof(bitsService));
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public CleanupSuccessfulUploadsCommand
        () : this(ServiceLocation.Resolve<IBitsService>())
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
            // Cancellation and input parameters are not consulted, so the cleanup runs to
            // completion once started.
            _bitsService.CleanupSuccessfulUploads();
            // Returning null signals that this command produces no output parameters.
            return null;
        }

        #endregion
    }
}
