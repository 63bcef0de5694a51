using System;
using System.Net.Mail;

namespace Briderix.Mail
{
//<include file='Documentation.xml' path='Enum[@name="Priority"]/*'/>
    public enum Priority
    {
//<include file='Documentation.xml' path='Enum[@name="Priority"]/None/*'/>
        None = 0,
//<include file='Documentation.xml' path='Enum[@name="Priority"]/Highest/*'/>
        Highest,
//<include file='Documentation.xml' path='Enum[@name="Priority"]/High/*'/>
        High,
//<include file='Documentation.xml' path='Enum[@name="Priority"]/Normal/*'/>
        Normal,
//<include file='Documentation.xml' path='Enum[@name="Priority"]/Low/*'/>
        Low,
//<include file='Documentation.xml' path='Enum[@name="Priority"]/Lowest/*'/>
        Lowest
    }
}
