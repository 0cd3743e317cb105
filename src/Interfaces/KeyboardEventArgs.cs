/*
 * Carries one height value for keyboard events; this type fixes no unit.
 */
using System;

namespace TimesheetExpress.Interfaces
{
    public class KeyboardEventArgs : EventArgs
    {
        public double height;
    }
}
