// Resolves the browser's position as { longitude, latitude }, or null when the browser has no
// geolocation or refuses it, so the caller is never handed a rejected promise.
export function GetCoordinates() {
    return new Promise(resolve => {
        if (!navigator.geolocation) {
            resolve(null);
            return;
        }

        navigator.geolocation.getCurrentPosition(
            position => resolve({ longitude: position.coords.longitude, latitude: position.coords.latitude }),
            () => resolve(null));
    });
}
