@echo off
rem Sets up this Support PC to relay MAPS and Amira-Avizo2D (NAT connectivity).
rem Commands from MAPS reach this PC on port {0} and go on to Amira-Avizo2D on {1}.
netsh interface portproxy add v4tov4 listenport={0} listenaddress=0.0.0.0 connectport={0} connectaddress={1}
rem Replies from Amira-Avizo2D reach this PC on port {2} and go on to MAPS on {3}.
netsh interface portproxy add v4tov4 listenport={2} listenaddress=0.0.0.0 connectport={2} connectaddress={3}
netsh advfirewall firewall add rule name="Maps-Amira-Avizo2D" dir=in action=allow protocol=TCP localport={0},{2}
pause
