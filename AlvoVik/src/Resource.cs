using System;

namespace AlvoVik
{
	/// <summary>
	/// The library's data: maps read as line pairs (key, then value) and the wap-provisioningdoc
	/// templates Utility.GetProvisioningXml loads by name.
	/// </summary>
	public class Resource
	{
		/// <summary>File extension, then the MIME type it is uploaded as.</summary>
		public const string mimeMap =
@"jpg
image/jpeg
jpeg
image/jpeg
bmp
image/bmp
3gp
video/3gpp
mp4
video/mp4
wmv
video/x-ms-wmv";

		/// <summary>Extensions of the photos and videos the media module uploads, then their kind.</summary>
		public const string MediaFileExtensions =
@"jpg
photo
jpeg
photo
3gp
video
mp4
video
wmv
video";

		/// <summary>Sound type, then its registry key under HKCU\ControlPanel\Sounds.</summary>
		public const string soundMap =
@"ring
RingTone0
alert
Exclamation";

		/// <summary>Theme type, then its registry value under HKCU\ControlPanel\Home.</summary>
		public const string themeMap =
@"layout
Scheme
colors
ColorScheme
timeout
Timeout
wallpaper
BgImage";

		/// <summary>
		/// Server field, then the device contact property. "a.b" is field b inside a; "]" marks a
		/// list, whose device properties follow the order Contact.SetArrayFields fills; the last
		/// pair of a list names the property its first item goes to.
		/// </summary>
		public const string ContactFieldMap =
@"id
prilevio-id
unique-id
ItemId
src
Picture
picture-hash
remote-picture-hash
first-name
FirstName
middle-name
MiddleName
last-name
LastName
title
Title
suffix
Suffix
nickname
NickName
company
CompanyName
department
Department
job-title
JobTitle
birthday
Birthday
anniversary
Anniversary
web-page
WebPage
notes-data
Body
]emails
Email3Address
]emails
Email2Address
]emails
Email1Address
phones.mobile
MobileTelephoneNumber
phones.]home
Home2TelephoneNumber
phones.]home
HomeTelephoneNumber
phones.]business
Business2TelephoneNumber
phones.]business
BusinessTelephoneNumber
phones.]fax
BusinessFaxNumber
phones.]fax
HomeFaxNumber
phones.pager
PagerNumber
home-address.street
HomeAddressStreet
home-address.city
HomeAddressCity
home-address.state
HomeAddressState
home-address.postal-code
HomeAddressPostalCode
home-address.country
HomeAddressCountry
business-address.street
BusinessAddressStreet
business-address.city
BusinessAddressCity
business-address.state
BusinessAddressState
business-address.postal-code
BusinessAddressPostalCode
business-address.country
BusinessAddressCountry";

		/// <summary>Sound.Get sets the inner key path; parm 0 comes back with the file.</summary>
		public const string XmlSoundGet =
			"<wap-provisioningdoc><characteristic type='Registry'>" +
			"<characteristic type='HKCU\\ControlPanel\\Sounds\\RingTone0'><parm-query name='Sound'/></characteristic>" +
			"</characteristic></wap-provisioningdoc>";

		/// <summary>Sound.Set sets the inner key path and the file in parm 0.</summary>
		public const string XmlSoundSet =
			"<wap-provisioningdoc><characteristic type='Registry'>" +
			"<characteristic type='HKCU\\ControlPanel\\Sounds\\RingTone0'><parm name='Sound' value='' datatype='string'/></characteristic>" +
			"</characteristic></wap-provisioningdoc>";

		/// <summary>Speeddial.SetDevice sets the inner type to the name, parm 0 to the key, parm 1 to the number.</summary>
		public const string XmlSpeedDialSet =
			"<wap-provisioningdoc><characteristic type='SpeedDial'>" +
			"<characteristic type=''><parm name='Key' value=''/><parm name='Number' value=''/></characteristic>" +
			"</characteristic></wap-provisioningdoc>";

		/// <summary>Theme.Get reads the parm answered for each theme value; Theme.Set writes them the same way.</summary>
		public const string XmlThemeGet =
			"<wap-provisioningdoc><characteristic type='Home'>" +
			"<characteristic type='HKCU\\ControlPanel\\Home'><parm-query name='Scheme'/><parm-query name='ColorScheme'/><parm-query name='Timeout'/></characteristic>" +
			"</characteristic></wap-provisioningdoc>";

		/// <summary>Theme.set puts the picture file in parm 0.</summary>
		public const string XmlWallpaperSet =
			"<wap-provisioningdoc><characteristic type='Home'>" +
			"<characteristic type='HKCU\\ControlPanel\\Home'><parm name='BgImage' value=''/></characteristic>" +
			"</characteristic></wap-provisioningdoc>";
	}
}
