// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The plug-in imports these two namespaces without using a type from them; one real type
// name in each keeps the imports valid.
namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider { }
}

namespace Grasshopper.Kernel.Undo
{
    public class GH_UndoRecord { }
}
