/*
 * Extends ICloneable with two parameterless void methods, StartCloning and StopCloning, that
 * implementers must also provide.
 */
using System;

namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    interface IControlCloneable : ICloneable
    {
        void StartCloning();
        void StopCloning();
    }
}
