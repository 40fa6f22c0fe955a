// overview of the incident
var malmeta_json =
{"overview":
{
"trigger": "c:\\temp\\cp\\cp_zd.exe",
"trigger_app": "Fabrikam Agent Threat Emulation",
"user_name": "XXX",
"machine_name": "XXX",
"domain_name": "XXX",
"process_path": "c:\\users\XXX\downloads\\cp_zd.exe",
"log_path": "c:\\users\XXX\appdata\\local\\temp\\cp.log",
"host": "\\\XXX\share"
}
}
;
