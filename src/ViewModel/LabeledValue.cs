using System;

namespace Zallatra.Visio.ViewModel
{
	/// <summary>
	/// Структура для хранения пары надпись-значение.
	/// </summary>
	public struct LabeledValue : IEquatable<LabeledValue>
	{
		/// <summary>
		/// Equality compares only Value. Two pairs with different labels but the same value are
		/// equal.
		/// </summary>
		private readonly string label;
		private readonly string value;

		/// <summary>
		/// Надпись значения.
		/// </summary>
		public string Label
		{
			get { return label; }
		}

		/// <summary>
		/// Значение.
		/// </summary>
		public string Value
		{
			get { return value; }
		}

		/// <summary>
		/// Инициализирует новый экземпляр структуры <see cref="LabeledValue"/>.
		/// </summary>
		/// <param name="label">Надпись значения.</param>
		/// <param name="value">Значение.</param>
		public LabeledValue(string label, string value)
		{
			this.label = label;
			this.value = value;
		}

		/// <summary>
		/// Проверка на эквивалентность атрибутов.
		/// </summary>
		/// <param name="other">Атрибут с которым производится сравнение.</param>
		public bool Equals(LabeledValue other)
		{
			return other.Value == value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is LabeledValue)) return false;

			return Equals((LabeledValue)obj);
		}

		public override int GetHashCode()
		{
			// Only Value, as in Equals, so that equal pairs share a hash code.
			return value == null ? 0 : value.GetHashCode();
		}

		/// <summary>
		/// Проверка на равенство атрибутов.
		/// </summary>
		/// <param name="v1">Первый атрибут.</param>
		/// <param name="v2">Второй атрибут.</param>
		public static bool operator ==(LabeledValue v1, LabeledValue v2)
		{
			return v1.Equals(v2);
		}

		/// <summary>
		/// Проверка на неравенство атрибутов.
		/// </summary>
		/// <param name="v1">Первый атрибут.</param>
		/// <param name="v2">Второй атрибут.</param>
		public static bool operator !=(LabeledValue v1, LabeledValue v2)
		{
			return !v1.Equals(v2);
		}
	}
}
