{"protection_name": "asdf"}
