namespace CALSARIX.Devices {
	/*
	 * A delegate used for notifying a service of a connection close event.
	 */
	public delegate void CloseNotifyDelegate();
}
