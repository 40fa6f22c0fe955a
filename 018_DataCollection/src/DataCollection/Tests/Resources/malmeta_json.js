// overview of the incident
var malmeta_json =
{"overview":
{
"trigger": "c:\\windows\\secoh-qad.dll",
"trigger_app": "Fabrikam Forensics API",
"user_name": "qwerasdfzxcv",
"machine_name": "XXX",
"domain_name": "sample.example"
}
}
;
