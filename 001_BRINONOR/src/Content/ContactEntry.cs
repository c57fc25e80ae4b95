using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using CALSARIX.Devices;

using BRINONOR.Controls;

namespace BRINONOR.Content
{
	/// <summary>
	/// Контактная запись
	/// </summary>
	public class ContactEntry
	{
		/// <summary>
		/// Имя
		/// </summary>
		public string Name {get; set;}
		/// <summary>
		/// Фотогафия из контакта
		/// </summary>
		public ImageSource Photo { get; set; }
		/// <summary>
		/// Номер телефона
		/// </summary>
		public string Phone { get; set; }
		/// <summary>
		/// Устройство, которое прислало информацию о контакте
		/// </summary>
		public Device Device { get; set; }

		/// <summary>
		/// Конструктор
		/// </summary>
		public ContactEntry() {
		}
	}
}
