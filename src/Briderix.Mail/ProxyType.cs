using System;

namespace Briderix.Mail
{
//<include file='Documentation.xml' path='Enum[@name="ProxyType"]/*'/>
    public enum ProxyType {
//<include file='Documentation.xml' path='Enum[@name="ProxyType"]/None/*'/>
        None = 0,

//<include file='Documentation.xml' path='Enum[@name="ProxyType"]/Http/*'/>
        Http,

//<include file='Documentation.xml' path='Enum[@name="ProxyType"]/Socks4/*'/>
        Socks4,

//<include file='Documentation.xml' path='Enum[@name="ProxyType"]/Socks5/*'/>
        Socks5,
    }
}
