// Namespaces that the files import and that hold nothing the program uses.
namespace AK { }
namespace AKMobile { }
namespace Charp { }
namespace GG.ObbevioMobile { }
namespace PelraNia.Resources.Strings { }
namespace PelraNia.Interfaces.User { }
namespace PelraNia.Interfaces.Services { }
namespace PelraNia.Implementations.Services { }
