using System.Threading;

namespace Zenvatix.SimplSharp.Sky
{
    /// <summary>
    /// Sends a key press: down, down again every repeatPeriod ms while it is held for holdTime ms, then up.
    /// </summary>
    internal class KeyRepeater
    {
        private readonly SkyConnection _connection;
        private readonly ushort _holdTime;
        private readonly ushort _repeatPeriod;

        public KeyRepeater(SkyConnection connection, ushort holdTime, ushort repeatPeriod)
        {
            _connection = connection;
            _holdTime = holdTime;
            _repeatPeriod = repeatPeriod;
        }

        public void SendCommand(SkyRemoteKey key)
        {
            _connection.SendKey(key, true);
            var held = 0;
            while (_repeatPeriod > 0 && held + _repeatPeriod < _holdTime)
            {
                Thread.Sleep(_repeatPeriod);
                held += _repeatPeriod;
                _connection.SendKey(key, true);
            }
            Thread.Sleep(_holdTime - held);
            _connection.SendKey(key, false);
        }
    }
}
