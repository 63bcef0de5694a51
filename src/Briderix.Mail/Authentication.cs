using System;

namespace Briderix.Mail {
//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/*'/>
	public enum Authentication {
//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Nil/*'/>
        None,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Auto/*'/>
        Auto,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Apop/*'/>
        Apop,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/CramMD5/*'/>
        CramMD5,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Login/*'/>
        Login,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Plain/*'/>
        Plain,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/ClearText/*'/>
        ClearText,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/GssApi/*'/>
        GssApi,

//<include file='Documentation.xml' path='Enum[@name="AuthenticationType"]/Ntlm/*'/>
        Ntlm
    }
}
