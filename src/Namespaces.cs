// Namespaces that the controllers import and that hold nothing yet.
namespace Syncfusion.Server.IdentityProvider.CustomFilterAttribute { }

namespace Syncfusion.Server.IdentityProvider.SessionData { }

namespace Syncfusion.Server.IdentityProvider.ViewModels { }
