// Stand-in for the maker's own Racelogic libraries, which no registry serves.
// Only the members that the positioning system library calls, written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Racelogic.Core
{
    public enum PolynomialUnitType : uint
    {
        PolynomialUnitCrc16Ccitt = 0x1021
    }

    /// <summary>
    /// CRC-16: the given polynomial, initial value 0, most significant bit first, no final XOR.
    /// </summary>
    public static class Checksum
    {
        public static uint Calculate(IEnumerable<byte> data, uint length, uint polynomial)
        {
            uint crc = 0;
            foreach (byte b in data.Take((int)length))
            {
                crc ^= (uint)b << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ polynomial) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        public static uint Calculate(IEnumerable<byte> data, uint length, PolynomialUnitType polynomial) => Calculate(data, length, (uint)polynomial);
    }
}

namespace Racelogic.Core.Win
{
    /// <summary>
    /// A plain ICommand: Execute runs the action, CanExecute asks the predicate.
    /// </summary>
    public class RacelogicCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RacelogicCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }
}

namespace Racelogic.Utilities
{
    public class BasePropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }
    }
}

namespace Racelogic.Geodetics
{
    public static class Maths
    {
        public const double RadiansToDegrees = 180.0 / Math.PI;
    }
}

namespace Racelogic.Permissions
{
    /// <summary>
    /// The customer permission (licence) file. This stand-in grants no function, whatever is on
    /// disk.
    /// </summary>
    public static class PermissionsFile
    {
        public static bool LoadCustomerFile(out int[] supportedFunctions, bool silent)
        {
            supportedFunctions = new int[0];
            return false;
        }
    }
}
