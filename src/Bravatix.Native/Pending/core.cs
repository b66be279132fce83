// Pending declarations: each type moves to its real file when its members are written.


// Namespaces that first-commit files name in their usings; their types come with the files that need them.
namespace Bravatix.Controls { }
namespace Bravatix.Native.Forms { }
namespace Bravatix.Native.Helpers { }
namespace Bravatix.Native.Localization { }
namespace Bravatix.Native.Modules { }
namespace Bravatix.Native.Navigation { }
namespace Bravatix.Native.Platform { }
namespace Bravatix.Native.Printing { }
namespace Bravatix.Native.Serialization { }
namespace Bravatix.Native.Stores { }
namespace Bravatix.Native.Util { }
namespace Bravatix.Native.Utils { }
namespace Bravatix.Native.ViewModels { }
namespace Bravatix.Services { }
namespace Bravatix.Native.Controls { }
namespace Bravatix.Native.Services.Spk { }

namespace Bravatix.Native.Models
{
    // used by: bravatix-native-unified/UI/Native/Views/LogisticsAdminView.cs
    public sealed class ApiClient { }
}
