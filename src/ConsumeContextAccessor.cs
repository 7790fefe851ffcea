/*
 * Keeps the current consume context per async flow in a static AsyncLocal, wrapped in a mutable
 * holder so that setting a new value can retire the old one.
 */
using System.Threading;
using MassTransit;

namespace zenraLix.MassTransit {
    public class ConsumeContextAccessor : IConsumeContextAccessor {
        private static readonly AsyncLocal<ConsumeContextHolder> ConsumeContextCurrent = new();

        public ConsumeContext ConsumeContext {
            get {
                return ConsumeContextCurrent.Value?.Context;
            }
            set {
                ConsumeContextHolder holder = ConsumeContextCurrent.Value;
                if (holder is not null) {
                    // Nulling the shared holder also clears the context for any flow that captured
                    // this holder earlier. Setting null stops here, so the getter then returns
                    // null.
                    holder.Context = null;
                }

                if (value is not null) {
                    ConsumeContextCurrent.Value = new ConsumeContextHolder { Context = value };
                }
            }
        }

        private class ConsumeContextHolder {
            public ConsumeContext Context;
        }
    }
}
