/*
 * Serves UPnP device and service descriptions over HTTP for the devices registered with it.
 * AddDevice maps one path per device ("/" plus its Uuid) and one SCPD path per service to
 * handlers, then writes those addresses back into the device's Location and each service's
 * ScpdUrl; RemoveDevice undoes both. A GET is looked up by its exact path and query in that
 * handler map, and each hit formats the XML fresh from the current device object. IsDeviceUrl lets
 * callers recognise a location that points at one of these device pages.
 */
using System;
using System.Net;

using System.Collections.Generic;

using CALSARIX.Webdav;
namespace CALSARIX.Devices.Discovery.MicroUPnP {
	internal class DescriptionServer : HTTPServer {
		/// <summary>
		/// Uses port 0 on the given address; GetDeviceUrl later builds URLs from whatever
		/// SocketAddress reports.
		/// </summary>
		public DescriptionServer(IPAddress address) : this(new IPEndPoint(address, 0)) {
		}

		/// <summary>
		/// Registered devices keyed by Uuid, so ReplaceDevice can find the old object to remove.
		/// </summary>
		private Dictionary<string, UPnPDevice> devices = new Dictionary<String, UPnPDevice>();

		/// <summary>
		/// Maps an exact path, query included, to its handler; device pages and SCPD pages share
		/// this one map.
		/// </summary>
		private Dictionary<string, UrlHandler> urlHandlers = new Dictionary<String, UrlHandler>();

		/**
		 * 
		 * :param socketAddress: the descriptionserver IPEndPoint, used to send address to
		 *                       description server through the 'Location' header
		 */
		public DescriptionServer(IPEndPoint socketAddress) : base(socketAddress) {
			HandleRequest += new HandleRequestDelegate(DescriptionServer_HandleRequest);
			DebugTag = "UPnP";
		}

		/// <summary>
		/// Only GET is answered and anything else gets 405; a path not in urlHandlers gets 404, so
		/// adding a query string to a known path also misses.
		/// </summary>
		void DescriptionServer_HandleRequest(HTTPServerRequest request, HTTPServerResponse response) {
			if (request.Method!=HTTPMethod.GET) {
				response.MethodNotAllowed(request.Method);
				return;
			}

			String url = request.Uri.PathAndQuery;
			if (url == null || !url.StartsWith("/")) {
				response.NotFound();
				return;
			}

			if (!urlHandlers.ContainsKey(url)) {
				response.NotFound();
				return;
			}

			urlHandlers[url].Handle(response);
		}

		/**
		 * Updates the HTTP Server with the given device.
		 */
		public void AddDevice(UPnPDevice device) {
			urlHandlers[GetDeviceSubUrl(device)] = new DeviceUrlHandler(device);
			devices[device.Uuid] = device;
			device.Location = GetDeviceUrl(device);
			foreach (UPnPService service in device.Services) {
				urlHandlers[GetServiceScpdSubUrl(device, service)] = new ServiceUrlHandler(device, service);
				// ScpdUrl is stored as the relative path, while Location above is a full http URL.
				service.ScpdUrl = GetServiceScpdSubUrl(device, service);
			}
		}

		/**
		 * Same as removeDevice and addDevice. Simple utility method.
		 */
		public void ReplaceDevice(UPnPDevice device) {
			// Removing by Uuid first drops the old device's SCPD paths, which are built from the
			// old service objects' hash codes and would otherwise stay mapped.
			if (devices.ContainsKey(device.Uuid)) {
				UPnPDevice old = devices[device.Uuid];
				RemoveDevice(old);
			}
			AddDevice(device);
		}

		/**
		 * Removes the given device from the HTTP Server.
		 */
		public void RemoveDevice(UPnPDevice device) {
			urlHandlers.Remove(GetDeviceSubUrl(device));
			devices.Remove(device.Uuid);
			device.Location = null;
			foreach (UPnPService service in device.Services) {
				urlHandlers.Remove(GetServiceScpdSubUrl(device, service));
				service.ScpdUrl = null;
			}
		}

		public string GetDeviceUrl(UPnPDevice device) {
			return "http://"+SocketAddress.Address+":"+SocketAddress.Port+GetDeviceSubUrl(device);
		}
		public string GetDeviceSubUrl(UPnPDevice device) {
			return "/"+device.Uuid;
		}

		private String GetServiceControlSubUrl(UPnPDevice device, UPnPService service) {
			return "/"+device.Uuid+"/control/"+service.GetHashCode();
		}

		private String GetServiceScpdSubUrl(UPnPDevice device, UPnPService service) {
			// The service's hash code keeps the SCPD paths of several services on one device
			// apart.
			return "/"+device.Uuid+"/scpd/"+service.GetHashCode();
		}

		internal bool IsDeviceUrl(String location) {
			// new Uri throws on a location that is not an absolute URI; only path and query are
			// compared, so the host is ignored, and only device pages match, not SCPD pages.
			string url = new Uri(location).PathAndQuery;
			if (!urlHandlers.ContainsKey(url))
				return false;
			return urlHandlers[url] is DeviceUrlHandler;
		}

		internal class DeviceUrlHandler : UrlHandler {
			private UPnPDevice device;

			internal DeviceUrlHandler(UPnPDevice device) {
				this.device = device;
			}

			public void Handle(HTTPServerResponse response) {
				response.Write(HTTPStatus.OK, "application/xml", UPnPDeviceDescription.Format(device));
			}
		}

		internal class ServiceUrlHandler : UrlHandler {
			private UPnPDevice device;

			private UPnPService service;

			internal ServiceUrlHandler(UPnPDevice device, UPnPService service) {
				this.device = device;
				this.service = service;
			}

			public void Handle(HTTPServerResponse response) {
				response.Write(HTTPStatus.OK, "application/xml", UPnPServiceDescription.Format(device, service));
			}
		}

		internal interface UrlHandler {
			void Handle(HTTPServerResponse response);
		}
	}
}
