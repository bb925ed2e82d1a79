#!/usr/bin/env bash
# Serveur SFTP local (openssh-server de Debian) sur 127.0.0.1:22, compte flux / flux.
# Les flux envoyés arrivent dans le dossier personnel de flux. Peut être lancé plusieurs fois.
set -e
if [ ! -x /usr/sbin/sshd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server
fi
ssh-keygen -A
mkdir -p /run/sshd
if ! id flux >/dev/null 2>&1; then
    useradd -m flux
    echo "flux:flux" | chpasswd
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
    /usr/sbin/sshd -o ListenAddress=127.0.0.1
fi
