namespace Calsato.Storehouse {

    internal sealed partial class StoreModel {
        public sealed partial class Placement {
        }
    }
}
