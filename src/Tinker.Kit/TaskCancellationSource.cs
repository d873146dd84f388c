/*
 * Adds nothing to CancellationTokenSource and behaves exactly as its base.
 */
using System.Threading;

namespace Tinker.Kit {
    public class TaskCancellationSource : CancellationTokenSource {
    }
}
