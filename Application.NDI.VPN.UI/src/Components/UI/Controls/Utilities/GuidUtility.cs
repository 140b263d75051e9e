using System;

namespace Components.UI.Controls.Utilities
{
    public static class GuidUtility
    {
        public static Guid GenerateUUID()
        {
            return Guid.NewGuid();
        }
    }
}
