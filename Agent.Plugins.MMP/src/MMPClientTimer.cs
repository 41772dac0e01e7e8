using System;
using System.Threading;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Клиентский тикер, отсылающий события через определенный 
	/// интревал времени
	/// </summary>
	class MMPClientTimer
	{
		// Включен ли тмер
		public Boolean Enabled = true;
		// Интервал
		public Int32 Interval
		{
			get { return _int_interval * _rep_counter; }
			// The interval is rounded down to whole 100 ms steps: 250 becomes 2 steps (200 ms).
			// Below 100 it becomes 0, which fires on every step.
			set {_rep_counter = value / _int_interval ; }
		}
		// Интревал ватинка
		Int32 _int_interval = 100;
		Int32 _rep_counter = 10;
		Int32 _cr_counter = 1;
		/// <summary>
		/// Событие таймера
		/// </summary>
		public event MMPEvent OnTick;
		// Стартанутбо таймер
		public void Start()
		{
			// Start blocks the calling thread until Enabled is cleared.
			_cr_counter = 0;
			while (this.Enabled)
			{
				Thread.Sleep(_int_interval);
				_cr_counter++;
				// событие таймера
				if (_cr_counter >= _rep_counter)
				{
					if (this.OnTick != null)
						this.OnTick(this, null);
					_cr_counter = 0;
				}
			}
		}		
	}
}
