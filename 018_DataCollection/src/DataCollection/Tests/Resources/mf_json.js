// remediation files of the incident
var mf_json =
{"files":
[
{"res": "", "src": "", "file_path": "c:\\windows\\system32\\windowspowershell\\v1.0\\powershell.exe", "md5": "f7722b62b4014e0c50adfa9d60cafa1c", "reputation": "Trusted", "remediation": "Termination disabled in policy"},
{"res": "", "src": "", "file_path": "c:\\users\\qwerasdfzxcv\\downloads\\invoice.exe", "md5": "0cc175b9c0f1b6a831c399e269772661", "reputation": "Malicious", "remediation": "Quarantined"},
{"res": "", "src": "", "file_path": "c:\\users\\qwerasdfzxcv\\appdata\\local\\temp\\drop.dll", "md5": "92eb5ffee6ae2fec3ad71c777531578f", "reputation": "Suspicious", "remediation": "Quarantined"},
{"res": "", "src": "", "file_path": "c:\\windows\\system32\\cmd.exe", "md5": "4a8a08f09d37b73795649038408b5f33", "reputation": "Trusted", "remediation": "Termination disabled in policy"},
{"res": "", "src": "", "file_path": "c:\\users\\qwerasdfzxcv\\desktop\\readme.txt", "md5": "8277e0910d750195b448797616e091ad", "reputation": "Unknown", "remediation": "None"},
{"res": "", "src": "", "file_path": "c:\\windows\\secoh-qad.dll", "md5": "e1671797c52e15f763380b45e841ec32", "reputation": "Malicious", "remediation": "Deleted"}
]
}
;
